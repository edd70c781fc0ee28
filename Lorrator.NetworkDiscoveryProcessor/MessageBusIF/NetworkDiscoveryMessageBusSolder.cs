/*
 * Bridges the message bus to a UDP network discovery service that runs on its own message thread.
 * Bus messages are queued by NetworkDiscoveryThread and later dispatched on that thread, by
 * payload runtime type, through NetworkDiscoveryMessageRouter to the NetworkDiscoveryController
 * singleton. The same thread owns a UdpServer. Its status and data events come back through a
 * socket queue, and a one-second timer reopens the server after a wait whenever it is
 * Disconnected. At start the thread registers itself with the controller as the ICommsTalker, and
 * the controller sends its replies through it.
 */
using System;
using System.Linq;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.DataEntities.Messages.Bus;
using TP.Library.Threading;
using TP.Library.Sockets.Connectionless;
using TP.Library.ProtocolHandlers;
using Lorrator.Library.Factories;
using TP.Library.Threading.Sockets;
using Lorrator.Library.DataEntities.Messages.Test;
using TP.Library.Sockets;
using System.Net;
using System.Diagnostics;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.NetworkDiscoveryProcessor.Control;
using System.Net.Sockets;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.Library.Network;

namespace Lorrator.NetworkDiscoveryProcessor.MessageBusIF
{
    /// <summary>
    /// Bus-facing package that only forwards each call to one NetworkDiscoveryThread. Construction
    /// builds the thread object, but no thread runs until Start is called.
    /// </summary>
    public class NetworkDiscoveryMessageBusSolder : IMessagePackage
    {
        private NetworkDiscoveryThread thread = null;

        public NetworkDiscoveryMessageBusSolder(NetworkDiscoveryConfiguration configuration)
        {
            thread = new NetworkDiscoveryThread(configuration);
        }

        #region IMessagePackage Members

        /// <summary>
        /// Runs on the caller's thread and only queues the message. Routing happens later on the
        /// discovery thread.
        /// </summary>
        public void ProcessMessage(GenericMessage message)
        {
            thread.Enqueue(message);
        }

        public void Start(IMessageContextSwitch messageContextSwitch)
        {
            thread.Start(messageContextSwitch);
        }

        public void Stop()
        {
            thread.Stop();
        }

        public int StopPriority
        {
            get { return 0; }
        }

        #endregion
    }

    /// <summary>
    /// Target for the dynamic dispatch in ThreadProcessMessage. The overload is chosen from the
    /// payload's runtime type: TestMessage payloads go to the controller, and any other type falls
    /// through to the Object overload and is only traced.
    /// </summary>
    public class NetworkDiscoveryMessageRouter
    {
        //-----------------------------------------------------------------------------------------------------

        internal void Visit(Object payload)
        {
            Trace.WriteLine("Network Discovery Message Router unknown payload : " + payload.GetType().ToString());
        }

        //-----------------------------------------------------------------------------------------------------

        internal void Visit(TestMessage payload)
        {
            NetworkDiscoveryController.Instance.ProcessTestMessage(payload);
        }
    }
    
    /// <summary>
    /// Owns the worker thread, the UDP server and an optional bound UdpClient. Every callback it
    /// registers runs on that one MessageThread, so the socket fields and connectionTimeout are
    /// touched from one thread apart from Enqueue.
    /// </summary>
    internal class NetworkDiscoveryThread : ICommsTalker
    {
        /// <summary>
        /// IDs given to the thread when each callback is registered. The handlers in this class
        /// ignore the id they receive.
        /// </summary>
        private const Int32 ThreadQueueID = 0;
        private const Int32 TimerID = 1;
        private const Int32 SocketQueueID = 2;

        private NetworkDiscoveryConfiguration configuration = null;
        private NetworkDiscoveryMessageRouter router = null;
        private IMessageContextSwitch messageSwitch = null;

        private MessageThread thread = null;
        private UdpServer udpServer = null;
        /// <summary>
        /// Bound by TryConnecting to a local IPv4 address at Port + 1. It is closed and rebuilt on
        /// each reopen and closed in ThreadStop.
        /// </summary>
        private UdpClient udpClient = null;

        private ThreadQueue<SocketMessage> socketQueue = null;
        /// <summary>
        /// Created with the object rather than in Start, so messages enqueued before Start are kept
        /// and handled once the thread runs.
        /// </summary>
        private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
        private TimePeriod connectionTimeout = new TimePeriod();

        //-----------------------------------------------------------------------------------------------------

        internal NetworkDiscoveryThread(NetworkDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
            this.router = new NetworkDiscoveryMessageRouter();
        }

        //-----------------------------------------------------------------------------------------------------

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            // Kept for ThreadStart, which builds the controller's event listener from it.
            this.messageSwitch = messageContextSwitch;

            this.thread = new MessageThread("Network Discovery Interface");
            this.thread.StartDelegate = new MessageThread.StartStopDelegate(ThreadStart);
            this.thread.StopDelegate = new MessageThread.StartStopDelegate(ThreadStop);

            this.thread.AddEventCallback(actionQueue.DataAvailableEvent, ThreadQueueID, new MessageThread.MessageThreadDelegate(ThreadProcessMessage), 100);

            // Must exist before the thread starts, because ThreadStart passes it to the server's
            // ClientSocketAdapter and socket events then arrive here.
            this.socketQueue = new ThreadQueue<SocketMessage>("MOD TCP hardware Interface");
            this.thread.AddEventCallback(this.socketQueue.DataAvailableEvent, SocketQueueID, new MessageThread.MessageThreadDelegate(ThreadSocketMessage), 100);

            // Each tick retries opening a server that failed to open or was closed.
            this.thread.AddTimer(1000, TimerID, new MessageThread.MessageThreadDelegate(ProcessTimer), 100);

            // ThreadStart and ThreadStop are the start and stop delegates set above. Server setup
            // and controller initialisation happen there, not in this method.
            this.thread.Start();
        }

        //-----------------------------------------------------------------------------------------------------

        internal void Stop()
        {
            this.thread.Stop();
        }

        //-----------------------------------------------------------------------------------------------------

        private void ThreadStart()
        {
            // The listener and the CommsTalker are set before Initialise below, so the controller
            // can raise events and send replies as soon as it is initialised.
            NetworkDiscoveryController.Instance.EventListener = EventFactory.Listener(this.messageSwitch);

            NetworkDiscoveryController.Instance.CommsTalker = this;

            udpServer = new UdpServer("Network Server");
            this.udpServer.DataProtocolHandler = new NetworkDiscoveryProtocolHandler();
            // Socket status and received data are posted to socketQueue and handled by
            // ThreadSocketMessage on this thread.
            this.udpServer.CallerIF = new ClientSocketAdapter(this.socketQueue);

            // Tries to open at once rather than waiting for the first one-second tick.
            ProcessTimer(0);

            // Runs after the socket wiring above, even if the open attempt failed; the timer keeps
            // retrying.
            NetworkDiscoveryController.Instance.Initialise(configuration);
        }

        //-----------------------------------------------------------------------------------------------------

        private void ThreadStop()
        {
            if (this.udpServer != null)
            {
                try
                {
                    // Only a Connected server is closed. Errors from either close are swallowed so the
                    // controller Stop below always runs.
                    if (this.udpServer.State == BaseSocket.ConnectionState.Connected)
                        this.udpServer.Close();
                }
                catch
                {
                }
                // Clearing the field makes TryConnecting's null check fail, so no timer tick after
                // stop can reopen the server.
                this.udpServer = null;
            }

            if (udpClient != null)
            {
                try
                {
                    udpClient.Close();
                }
                catch
                {
                }
                udpClient = null;
            }

            // Called last, after both sockets have been released.
            NetworkDiscoveryController.Instance.Stop();
        }
        
        //-----------------------------------------------------------------------------------------------------

        private void ProcessTimer(int id)
        {
            // The id is ignored; each tick simply attempts a reconnect.
            TryConnecting();
        }

        private void TryConnecting()
        {
            // Runs only while the server socket is Disconnected and the retry period has elapsed. A
            // fresh TimePeriod is taken to count as elapsed, so the first call from ThreadStart
            // can open at once. Any exception in the block arms a 10 second back-off before the
            // next attempt.
            if (this.connectionTimeout != null && this.udpServer != null && this.udpServer.State == BaseSocket.ConnectionState.Disconnected && this.connectionTimeout.HasElapsed)
            {
                try
                {
                    // The previous client is closed first so the new one can bind the same Port +
                    // 1 endpoint again.
                    if (udpClient != null)
                    {
                        udpClient.Close();
                        udpClient = null;
                    }

                    // The server listens on the configured Port, while the client below uses Port
                    // + 1. For example, Port 5000 opens the server on 5000 and binds the client to
                    // 5001.
                    udpServer.Open(configuration.Port);

                    IPEndPoint endPoint = null;

                    // A configured NIC is matched by exact name in the IPv4 list. If no name
                    // matches, endPoint stays null and the DNS fallback below is used.
                    if (configuration.NIC != null)
                    {
                        IPv4NIC nic = NICHelper.IPv4List.FirstOrDefault(f => f.Name == configuration.NIC);

                        if (nic != null)
                        {
                            endPoint = new IPEndPoint(nic.Address, configuration.Port + 1);
                        }
                    }

                    if (endPoint == null)
                    {
                        // Fallback that takes the first IPv4 address the host name resolves to and
                        // skips IPv6 entries.
                        IPHostEntry iPHostEntry = Dns.GetHostEntry(Dns.GetHostName());

                        if (iPHostEntry != null && iPHostEntry.AddressList != null)
                        {
                            foreach (IPAddress iPAddress in iPHostEntry.AddressList)
                            {
                                if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    endPoint = new IPEndPoint(iPAddress, configuration.Port + 1);

                                    break;
                                }
                            }
                        }
                    }

                    // If no IPv4 address was found, no client is created. This raises no
                    // exception, so the back-off is not armed.
                    if (endPoint != null)
                    {
                        udpClient = new UdpClient(endPoint);
                        udpClient.EnableBroadcast = configuration.Broadcast;
                    }
                }
                catch (Exception)
                {
                    connectionTimeout.InitialiseFromSeconds(10);
                }
            }
        }

        //-----------------------------------------------------------------------------------------------------

        private void ThreadSocketMessage(int id)
        {
            // Drains the queue in one callback until Dequeue returns null, so several events
            // posted together are handled in order.
            SocketMessage message = this.socketQueue.Dequeue();

            while (message != null)
            {
                if (message is StatusSocketMessage)
                {
                    StatusSocketMessage status = message as StatusSocketMessage;
                    
                    try
                    {
                        // A failure here is ignored so the status is still reported and the socket
                        // state below is still read.
                        status.UpdateSocketState();
                    }
                    catch (System.Exception)
                    {
                    }

                    String description = null;

                    // The status types chosen here decide which controller notification runs and
                    // whether the server is closed. Types not listed leave description null and
                    // send no text to the controller.
                    switch (status.Type)
                    {
                        case StatusSocketMessage.SocketStatusType.Connected:
                            description = "Connected";
                            NetworkDiscoveryController.Instance.ProcessConnectionInfo(description);
                            break;
                        case StatusSocketMessage.SocketStatusType.AddressResolutionFailed:
                            description = "Address resolution failed : " + status.Reason;
                            NetworkDiscoveryController.Instance.ProcessConnectionWarning(description);
                            break;
                        case StatusSocketMessage.SocketStatusType.ConnectFailed:
                            description = "Connect failed : " + status.Reason;
                            NetworkDiscoveryController.Instance.ProcessConnectionWarning(description);
                            break;
                        case StatusSocketMessage.SocketStatusType.ReceiveFailed:
                            description = "Receive failed : " + status.Reason;
                            // Reported as a failure, while RemoteEndPointClosed below is reported
                            // only as info. All three of these cases close the server and notify
                            // the controller.
                            NetworkDiscoveryController.Instance.ProcessConnectionFailure(description);
                            // Closing the server here leaves it Disconnected, and the timer path then
                            // reopens it after the wait set further down.
                            this.udpServer.Close();
                            NetworkDiscoveryController.Instance.ProcessConnectionClosed();
                            break;
                        case StatusSocketMessage.SocketStatusType.SendFailed:
                            description = "Send failed : " + status.Reason;
                            NetworkDiscoveryController.Instance.ProcessConnectionFailure(description);
                            this.udpServer.Close();
                            NetworkDiscoveryController.Instance.ProcessConnectionClosed();
                            break;
                        case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
                            description = "Remote end point closed";
                            NetworkDiscoveryController.Instance.ProcessConnectionInfo(description);
                            this.udpServer.Close();
                            NetworkDiscoveryController.Instance.ProcessConnectionClosed();
                            break;
                    }

                    // The state is read after UpdateSocketState, so the Close calls in the switch
                    // above are already reflected. A Disconnected socket arms a 5 second wait before
                    // TryConnecting will reopen it.
                    BaseSocket.ConnectionState connectionState = status.Socket.State;

                    switch (connectionState)
                    {
                        case BaseSocket.ConnectionState.Disconnected:
                            this.connectionTimeout.InitialiseFromSeconds(5);
                            NetworkDiscoveryController.Instance.Disconnected();
                            break;
                        // Connected is the only state that calls Connected on the controller.
                        case BaseSocket.ConnectionState.Connected:
                            NetworkDiscoveryController.Instance.Connected();
                            break;
                        // Any other state is reported as Disconnected but does not arm the 5
                        // second wait.
                        default:
                            NetworkDiscoveryController.Instance.Disconnected();
                            break;
                    }
                }
                else if (message is DataReceivedSocketMessage)
                {
                    // Received bytes go straight to the controller. Socket message types other
                    // than status and data are dropped without notice.
                    DataReceivedSocketMessage dataReceived = message as DataReceivedSocketMessage;

                    NetworkDiscoveryController.Instance.ProcessReceived(dataReceived.ReceivedData);
                }

                message = this.socketQueue.Dequeue();
            }
        }

        //-----------------------------------------------------------------------------------------------------

        private void ThreadProcessMessage(int id)
        {
            // Same drain pattern as ThreadSocketMessage: handles every queued message until
            // Dequeue returns null.
            GenericMessage message = this.actionQueue.Dequeue();

            while (message != null)
            {
                // A failure while dispatching or handling one payload is traced, and the loop goes
                // on to the next message.
                try
                {
                    ((dynamic)router).Visit((dynamic)message.Payload);
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine("UDP discovery error routing message : " + ex.Message);
                }

                message = this.actionQueue.Dequeue();
            }
        }

        //-----------------------------------------------------------------------------------------------------

        public void Enqueue(GenericMessage item)
        {
            // Can be called from any thread, as ProcessMessage does. The message is handled on the
            // discovery thread when its queue event fires.
            actionQueue.Enqueue(item);
        }

        //-----------------------------------------------------------------------------------------------------

        public void Send(NetworkDiscoveryResponseMessage message, IPEndPoint endPoint)
        {
            try
            {
                // Serialises the controller's response into the discovery protocol's byte format
                // before sending.
                Byte[] response = NetworkDiscoveryProtocolHandler.ResponsePacket(message);

                // Each reply uses its own short-lived unbound UdpClient, not the client bound to
                // Port + 1; broadcast is enabled as configured, so a subnet broadcast target is
                // allowed. Send failures are only traced.
                using (UdpClient sender = new UdpClient())
                {
                    sender.EnableBroadcast = configuration.Broadcast;
                    sender.Send(response, response.Length, endPoint);
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        //-----------------------------------------------------------------------------------------------------
    }

    /// <summary>
    /// Lets the controller send discovery replies without depending on the thread class.
    /// NetworkDiscoveryThread sets itself as the controller's CommsTalker in ThreadStart.
    /// </summary>
    internal interface ICommsTalker
    {
        void Send(NetworkDiscoveryResponseMessage message, IPEndPoint endpoint);
    }

}
