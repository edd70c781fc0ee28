/*
 * Hosts the discovery controller on a MessageThread and owns the UDP server it sends through.
 * Start registers a timer and two queue callbacks. ThreadStart then wires the controller's
 * listeners, creates the UDP server, whose socket events arrive on socketQueue, and tries to open
 * it. Each timer tick retries opening and advances the controller's resend count. Socket status
 * and data messages drained from socketQueue become controller calls, and actions queued by
 * LostCommsToService are drained from actionQueue. Requests from the controller return through
 * ICommsTalker.Send and go out on the UDP server.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Controller;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Messages;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using TP.Library.Sockets;
using TP.Library.Sockets.Connectionless;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;
using Lorrator.Library.Discovery.Protocols;

namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor
{
    public class ServiceDiscoveryThread : ICommsTalker, IEventListener, IDiscoveryTalker
    {
        /// <summary>
        /// These identifiers are passed back to the matching callbacks as id; only ProcessTimer
        /// forwards it, to the controller.
        /// </summary>
        private const int ThreadQueueID = 0;
        private const int TimerID = 1;
        private const int SocketQueueID = 2;
        /// <summary>
        /// Timer period, also passed to the controller as the amount added per tick; it equals the
        /// controller's ResponseTimeout of 1000, so the controller resends on every tick.
        /// </summary>
        private const int Timeout = 1000;

        private ServiceDiscoveryConfiguration configuration;
        private MessageThread thread;
        private UdpServer udpServer;
        /// <summary>
        /// Filled by the UDP server's adapter and drained by ThreadSocketMessage.
        /// </summary>
        private ThreadQueue<SocketMessage> socketQueue;
        /// <summary>
        /// Created at construction, so LostCommsToService can enqueue even before Start; items wait
        /// until the callback runs.
        /// </summary>
        private ThreadQueue<object> actionQueue = new ThreadQueue<object>();
        /// <summary>
        /// Gates reopening the UDP server: set to 10 seconds after a failed Open and to 5 seconds
        /// after a Disconnected state.
        /// </summary>
        private TimePeriod connectionTimeout = new TimePeriod();

        // ====================================================================
        // Construction
        // --------------------------------------------------------------------
        public ServiceDiscoveryThread(ServiceDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
        }

        // ====================================================================
        // Properties
        // --------------------------------------------------------------------
        public IDiscoveryStartingListener DiscoveryStartingListener { get; set; }

        // ====================================================================
        // Operations
        // --------------------------------------------------------------------
        public void Start()
        {
            // Every callback is registered before thread.Start, and socketQueue is created here
            // because ThreadStart passes it to the server's adapter.
            thread = new MessageThread("Service Discovery Interface");
            thread.StartDelegate = ThreadStart;
            thread.StopDelegate = ThreadStop;
            thread.AddTimer(Timeout, TimerID, ProcessTimer, 100);
            thread.AddEventCallback(actionQueue.DataAvailableEvent, ThreadQueueID, ThreadProcessMessage, 100);
            socketQueue = new ThreadQueue<SocketMessage>("Device hardware Interface");
            thread.AddEventCallback(socketQueue.DataAvailableEvent, SocketQueueID, ThreadSocketMessage, 100);
            thread.Start();
        }

        public void Stop()
        {
            // Start must have run first, since thread is assigned only there.
            thread.Stop();
        }

        // ====================================================================
        // Thread callbacks
        // --------------------------------------------------------------------
        private void ThreadStart()
        {
            // The controller is created and wired before the server exists, so sends and events it
            // triggers already have a CommsTalker and an EventListener.
            ServiceDiscoveryController.CreateInstance();
            ServiceDiscoveryController.Instance.EventListener = this;
            ServiceDiscoveryController.Instance.CommsTalker = this;
            if (DiscoveryStartingListener != null)
            {
                IConnectionListener connectionListener;
                // Status and connection listeners come from one DiscoveryStarting call; with no
                // DiscoveryStartingListener both stay null, responses only clear
                // expectingResponse, and resending never stops.
                ServiceDiscoveryController.Instance.StatusTalker = DiscoveryStartingListener.DiscoveryStarting(out connectionListener);
                ServiceDiscoveryController.Instance.ConnectionListener = connectionListener;
            }
            udpServer = new UdpServer("Service Discovery Server");
            udpServer.DataProtocolHandler = new NetworkDiscoveryProtocolHandler();
            // Socket status and received data from the server reach this thread through
            // socketQueue and ThreadSocketMessage.
            udpServer.CallerIF = new ClientSocketAdapter(socketQueue);
            TryConnecting();
            // SendRequest reads the configuration, so this must run before the controller's
            // Connected is called; that call comes only from ThreadSocketMessage.
            ServiceDiscoveryController.Instance.Initialise(configuration);
        }

        private void ThreadStop()
        {
            if (udpServer != null)
            {
                try
                {
                    // Closes only a connected server and ignores any error, so the server is still
                    // dropped and the controller still stopped.
                    if (udpServer.State == BaseSocket.ConnectionState.Connected)
                    {
                        udpServer.Close();
                    }
                }
                catch
                {
                    // Ignore
                }
                // With the reference cleared, TryConnecting and Send skip the server from now on.
                udpServer = null;
            }
            ServiceDiscoveryController.Instance.Stop();
        }

        private void ProcessTimer(int id)
        {
            // Retries opening first, then advances the controller's count by Timeout.
            TryConnecting();
            ServiceDiscoveryController.Instance.ProcessTimer(id, Timeout);
        }

        private void TryConnecting()
        {
            // Opens only an existing, disconnected server whose wait has run out. Example: Open
            // throws, the wait becomes 10 seconds, and ticks of Timeout skip here until it
            // elapses.
            if (connectionTimeout != null &&
                udpServer != null &&
                udpServer.State == BaseSocket.ConnectionState.Disconnected &&
                connectionTimeout.HasElapsed)
            {
                try
                {
                    // The server listens on ListenPort; responses are read from this socket.
                    udpServer.Open(configuration.ListenPort);
                }
                catch (Exception)
                {
                    // Just to try again later
                    connectionTimeout.InitialiseFromSeconds(10);
                }
            }
        }

        // ====================================================================
        // Controller calls
        // --------------------------------------------------------------------
        void ICommsTalker.Send(ServiceDiscoveryRequestMessage message)
        {
            // Errors are only traced; the controller still treats the request as sent and waits
            // for a response.
            try
            {
                // Just try to send, not worried about whether connection is valid
                if (udpServer != null)
                {
                    NetworkDiscoveryMessage request = new NetworkDiscoveryMessage()
                    {
                        Content = NetworkDiscoveryProtocolHandler.RequestPacket(configuration.ListenPort),
                        Destination = message.Destination,
                        Port = message.Port
                    };
                    udpServer.Send(request);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        // ====================================================================
        // Socket messaging
        // --------------------------------------------------------------------
        private void ThreadSocketMessage(int id)
        {
            // Drains until Dequeue returns null, so one callback handles every message queued so
            // far.
            SocketMessage message = socketQueue.Dequeue();
            while (message != null)
            {
                if (message is StatusSocketMessage)
                {
                    StatusSocketMessage socketMessage = message as StatusSocketMessage;
                    try
                    {
                        // Refreshes the socket's state before the State read below; failures are
                        // ignored.
                        socketMessage.UpdateSocketState();
                    }
                    catch (Exception)
                    {
                        // Nothing to do here just to catch for any errors
                    }
                    string text = null;
                    // Maps each status type to a report level; receive failure, send failure and
                    // remote close also close the server. Other types are not reported.
                    switch (socketMessage.Type)
                    {
                        case StatusSocketMessage.SocketStatusType.Connected:
                            text = "Connected";
                            ServiceDiscoveryController.Instance.ProcessConnectionInfo(text);
                            break;
                        case StatusSocketMessage.SocketStatusType.AddressResolutionFailed:
                            text = "Address resolution failed : " + socketMessage.Reason;
                            ServiceDiscoveryController.Instance.ProcessConnectionWarning(text);
                            break;
                        case StatusSocketMessage.SocketStatusType.ConnectFailed:
                            text = "Connect failed : " + socketMessage.Reason;
                            ServiceDiscoveryController.Instance.ProcessConnectionWarning(text);
                            break;
                        case StatusSocketMessage.SocketStatusType.ReceiveFailed:
                            text = "Receive failed : " + socketMessage.Reason;
                            ServiceDiscoveryController.Instance.ProcessConnectionFailure(text);
                            // This close happens before the state check below, which then reads
                            // the socket after closing.
                            udpServer.Close();
                            ServiceDiscoveryController.Instance.ProcessConnectionClosed();
                            break;
                        case StatusSocketMessage.SocketStatusType.SendFailed:
                            text = "Send failed : " + socketMessage.Reason;
                            ServiceDiscoveryController.Instance.ProcessConnectionFailure(text);
                            udpServer.Close();
                            ServiceDiscoveryController.Instance.ProcessConnectionClosed();
                            break;
                        case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
                            text = "Remote end point closed";
                            ServiceDiscoveryController.Instance.ProcessConnectionInfo(text);
                            udpServer.Close();
                            ServiceDiscoveryController.Instance.ProcessConnectionClosed();
                            break;
                    }

                    // Action on a change of state
                    BaseSocket.ConnectionState state = socketMessage.Socket.State;
                    switch (state)
                    {
                        case BaseSocket.ConnectionState.Disconnected:
                            // A 5-second wait before TryConnecting may reopen the server.
                            connectionTimeout.InitialiseFromSeconds(5);
                            ServiceDiscoveryController.Instance.Disconnected();
                            break;
                        case BaseSocket.ConnectionState.Connected:
                            // Each status seen while Connected makes the controller send a
                            // request.
                            ServiceDiscoveryController.Instance.Connected();
                            break;
                        // Connecting states are passed on as Disconnected, which the controller
                        // currently ignores.
                        default:
                            // i.e. All connecting type messages
                            ServiceDiscoveryController.Instance.Disconnected();
                            break;
                    }
                }
                else if (message is DataReceivedSocketMessage)
                {
                    DataReceivedSocketMessage dataMessage = message as DataReceivedSocketMessage;
                    // Handed over as object; the controller dispatches on its runtime type and
                    // logs unknown ones.
                    ServiceDiscoveryController.Instance.ProcessReceived(dataMessage.ReceivedData);
                }
                message = socketQueue.Dequeue();
            }
        }

        // ====================================================================
        // Action messaging
        // --------------------------------------------------------------------
        private void ThreadProcessMessage(int id)
        {
            // Drains the whole action queue per callback, like the socket queue.
            object message = actionQueue.Dequeue();
            while (message != null)
            {
                ServiceDiscoveryController.Instance.ProcessAction(message);
                message = actionQueue.Dequeue();
            }
        }

        // ====================================================================
        // MODTCPLibrary.Interfaces.Messages.IEventListener implementation
        // --------------------------------------------------------------------
        void IEventListener.ProcessDebug(EventDebugMessage message)
        {
            // Nothing to do
        }

        /// <summary>
        /// The controller's debug, info and error events all end in these empty handlers; only its
        /// Trace output stays visible.
        /// </summary>
        void IEventListener.ProcessInfo(EventInfoMessage message)
        {
            // Nothing to do
        }

        void IEventListener.ProcessError(EventErrorMessage message)
        {
            // Nothing to do
        }

        // ====================================================================
        // IDiscoveryTalker implementation
        // --------------------------------------------------------------------
        void IDiscoveryTalker.LostCommsToService()
        {
            // Queued rather than calling the controller directly, so it is handled by
            // ThreadProcessMessage like any other action.
            actionQueue.Enqueue(new LostConnectionToServiceMessage());
        }
    }
}
