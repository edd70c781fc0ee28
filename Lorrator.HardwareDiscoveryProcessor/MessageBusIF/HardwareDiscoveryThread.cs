/*
 * Runs hardware discovery on one MessageThread that serves three sources: bus messages routed by
 * dynamic dispatch to HardwareDiscoveryMessageRouter, UDP socket events queued by
 * ClientSocketAdapter, and a 100 ms timer. Each timer tick first tries to reopen the UDP socket
 * when it is down and its back-off has run out, then lets the HardwareDiscoveryController
 * singleton advance. The controller sends packets back through Send because this class is its
 * ICommsTalker. Socket status events set the back-off and tell the controller whether it is
 * connected, and received data goes to the controller.
 */
using Lorrator.HardwareDiscoveryProcessor.Controller;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Factories;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.Factories;
using System;
using System.Diagnostics;
using TP.Library.Sockets;
using TP.Library.Sockets.Connectionless;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;

namespace Lorrator.HardwareDiscoveryProcessor.MessageBusIF
{
    /// <summary>
    /// Owns a single MessageThread. It serves the bus action queue, the socket event queue and the
    /// timer that drives the controller's discovery rounds, and opens the UDP socket with retry.
    /// </summary>
    internal class HardwareDiscoveryThread : ICommsTalker
    {
        /// <summary>
        /// Callback IDs passed to MessageThread; none of the handlers here read them.
        /// </summary>
        private const int ThreadQueueID = 0;
        private const int TimerID = 1;
        private const int SocketQueueID = 2;

        /// <summary>
        /// The controller sends one packet per tick.
        /// </summary>
        private const int TimerIntervalInMilliseconds = 100;

        /// <summary>
        /// The port devices send their replies to, used while the configuration gives none.
        /// </summary>
        private const int DeviceReplyPort = 28672;

        private HardwareDiscoveryConfiguration configuration = null;
        private HardwareDiscoveryMessageRouter router = null;
        private IMessageContextSwitch messageSwitch = null;

        private MessageThread thread = null;
        /// <summary>
        /// Created in ThreadStart and set to null in ThreadStop; TryConnecting does nothing while
        /// it is null.
        /// </summary>
        private UdpServer udpServer = null;

        /// <summary>
        /// Filled by the socket's ClientSocketAdapter and drained by ThreadSocketMessage on this
        /// thread.
        /// </summary>
        private ThreadQueue<SocketMessage> socketQueue = new ThreadQueue<SocketMessage>("Hardware Discovery Interface");
        private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
        /// <summary>
        /// Back-off before the next open attempt: 10 seconds after a failed open, 5 seconds after
        /// any status that leaves the socket not connected.
        /// </summary>
        private TimePeriod connectionTimeout = new TimePeriod();

        internal HardwareDiscoveryThread(HardwareDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
            this.router = new HardwareDiscoveryMessageRouter();
        }

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            this.messageSwitch = messageContextSwitch;

            this.thread = new MessageThread("Hardware Discovery Interface");
            this.thread.StartDelegate = ThreadStart;
            this.thread.StopDelegate = ThreadStop;
            this.thread.AddEventCallback(actionQueue.DataAvailableEvent, ThreadQueueID, ThreadProcessMessage, 100);
            this.thread.AddEventCallback(socketQueue.DataAvailableEvent, SocketQueueID, ThreadSocketMessage, 100);
            // Ticks every 100 ms, so the controller gets ten calls of ProcessTimer(100) a second.
            this.thread.AddTimer(TimerIntervalInMilliseconds, TimerID, ProcessTimer, 100);
            this.thread.Start();
        }

        internal void Stop()
        {
            if (this.thread != null)
            {
                this.thread.Stop();
            }
        }

        private void ThreadStart()
        {
            // Both listeners and the talker are set before Initialise, which already uses the
            // listeners for the devices listed in NetworkDevices.xml.
            HardwareDiscoveryController.CreateInstance();
            HardwareDiscoveryController.Instance.EventListener = EventFactory.Listener(this.messageSwitch);
            HardwareDiscoveryController.Instance.MODTCPListener = MODTCPFactory.Listener(this.messageSwitch);
            HardwareDiscoveryController.Instance.CommsTalker = this;

            // The socket is built on this thread before Initialise, but it is opened only
            // afterwards, by TryConnecting.
            this.udpServer = new UdpServer("Hardware Discovery Server");
            this.udpServer.DataProtocolHandler = new HardwareDiscoveryProtocolHandler();
            this.udpServer.CallerIF = new ClientSocketAdapter(this.socketQueue);

            HardwareDiscoveryController.Instance.Initialise(configuration);

            // Makes the first open attempt straight away rather than on the first tick.
            TryConnecting();
        }

        private void ThreadStop()
        {
            if (this.udpServer != null)
            {
                this.udpServer.Close();
                // Cleared so that TryConnecting no longer opens it.
                this.udpServer = null;
            }

            HardwareDiscoveryController.Instance.Stop();
        }

        private void ProcessTimer(int id)
        {
            TryConnecting();
            HardwareDiscoveryController.Instance.ProcessTimer(TimerIntervalInMilliseconds);
        }

        private void TryConnecting()
        {
            // Opens only while the socket is down and the back-off has run out; a failed open
            // waits 10 seconds before the next attempt.
            if (this.udpServer != null && this.udpServer.State == BaseSocket.ConnectionState.Disconnected && this.connectionTimeout.HasElapsed)
            {
                try
                {
                    // A ReceivePort of 0 means none was configured: for example, 0 opens port
                    // 28672 and 5000 opens port 5000.
                    this.udpServer.Open(configuration.ReceivePort != 0 ? configuration.ReceivePort : DeviceReplyPort);
                }
                catch (Exception ex)
                {
                    // The failure goes to the controller as a warning. With a 10-second back-off
                    // and 100 ms ticks, about 100 ticks pass before the next open.
                    HardwareDiscoveryController.Instance.ProcessConnectionWarning(ex.Message);
                    this.connectionTimeout.InitialiseFromSeconds(10);
                }
            }
        }

        /// <summary>
        /// Drains the socket queue until Dequeue returns null, handling status and received-data
        /// messages; other message types are skipped.
        /// </summary>
        private void ThreadSocketMessage(int id)
        {
            SocketMessage message = this.socketQueue.Dequeue();

            while (message != null)
            {
                if (message is StatusSocketMessage)
                {
                    StatusSocketMessage status = message as StatusSocketMessage;

                    status.UpdateSocketState();

                    switch (status.Type)
                    {
                        case StatusSocketMessage.SocketStatusType.Connected:
                            HardwareDiscoveryController.Instance.ProcessConnectionInfo("Connected");
                            break;
                        case StatusSocketMessage.SocketStatusType.ReceiveFailed:
                        case StatusSocketMessage.SocketStatusType.SendFailed:
                        case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
                            HardwareDiscoveryController.Instance.ProcessConnectionFailure(status.Type + " : " + status.Reason);
                            // The closed socket is reopened by the timer after the wait set below.
                            this.udpServer.Close();
                            HardwareDiscoveryController.Instance.ProcessConnectionClosed();
                            break;
                    }

                    // Checked after every status message, whatever its type. A socket closed by
                    // the failure case above lands here too, so it gets the 5-second back-off and
                    // the controller hears Disconnected.
                    if (status.Socket.State == BaseSocket.ConnectionState.Connected)
                    {
                        HardwareDiscoveryController.Instance.Connected();
                    }
                    else
                    {
                        this.connectionTimeout.InitialiseFromSeconds(5);
                        HardwareDiscoveryController.Instance.Disconnected();
                    }
                }
                else if (message is DataReceivedSocketMessage)
                {
                    // For a reply that holds a device list, HardwareDiscoveryProtocolHandler has
                    // already turned the data into a list of MODBusConnectRequest.
                    HardwareDiscoveryController.Instance.ProcessReceived((message as DataReceivedSocketMessage).ReceivedData);
                }

                message = this.socketQueue.Dequeue();
            }
        }

        /// <summary>
        /// Drains the bus queue until Dequeue returns null. Each message is caught separately, so
        /// one failing payload, or one with no matching Visit overload, is only traced.
        /// </summary>
        private void ThreadProcessMessage(int id)
        {
            GenericMessage message = this.actionQueue.Dequeue();

            while (message != null)
            {
                try
                {
                    ((dynamic)router).Visit((dynamic)message.Payload);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Hardware discovery error routing message : " + ex.Message);
                }

                message = this.actionQueue.Dequeue();
            }
        }

        /// <summary>
        /// Called from the bus side through ProcessMessage; the message waits in the queue until
        /// the thread's callback runs.
        /// </summary>
        public void Enqueue(GenericMessage item)
        {
            actionQueue.Enqueue(item);
        }

        /// <summary>
        /// Used by the controller through ICommsTalker.
        /// </summary>
        public void Send(HardwareDiscoveryMessage hardwareDiscoveryMessage)
        {
            // Send errors are only traced; the next round sends again.
            try
            {
                // After ThreadStop, udpServer is null and this throws, which the catch below only
                // traces.
                this.udpServer.Send(hardwareDiscoveryMessage);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }
    }
}
