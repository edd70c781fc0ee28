/*
 * Runs the simulator's device connections on one MessageThread. A listener socket posts accepted
 * sockets to one queue, where each becomes a DeviceClientConnection sharing a second queue; data
 * and status from that queue are handed to the owning connection. A 100 ms timer drops failed
 * connections and advances each remaining connection's simulation through the
 * DeviceConnectionController singleton. The controller is created and initialised in the thread's
 * start callback, before the listener opens.
 */
using Lorrator.Library.Simulator.ProtocolHandlers;
using Lorrator.LPASimulator.DeviceConnectionProcessor.Controller;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TP.Library.Sockets.Connection;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;

namespace Lorrator.LPASimulator.DeviceConnectionProcessor
{
    /// <summary>
    /// Owns the device connection thread, its two socket queues, the timer and the client list;
    /// the client list and controller are touched only from this thread's callbacks.
    /// </summary>
    internal class DeviceConnectionThread
    {
        /// <summary>
        /// Callback IDs passed to MessageThread; the handlers here do not read them.
        /// </summary>
        private const int ListenerQueueID = 0;
        private const int ServerQueueID = 1;
        private const int TimerID = 1;

        /// <summary>
        /// Each tick advances the test of every device held by a connection by this much.
        /// </summary>
        private const int TimerIntervalInMilliseconds = 100;

        private DeviceConnectionConfiguration configuration;
        private MessageThread thread;

        /// <summary>
        /// Replaced on each start attempt; StopListening stops it but keeps the reference.
        /// </summary>
        private ListenerSocket listener;
        private ThreadQueue<SocketMessage> listenerQueue = new ThreadQueue<SocketMessage>();
        private ThreadQueue<SocketMessage> serverQueue = new ThreadQueue<SocketMessage>();
        /// <summary>
        /// Touched only on this thread: added to by the listener callback and pruned by the timer.
        /// </summary>
        private List<DeviceClientConnection> clientConnections = new List<DeviceClientConnection>();

        internal DeviceConnectionThread(DeviceConnectionConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Handed to the controller when the thread starts; set it before Start.
        /// </summary>
        public IEventListener EventListener { get; set; }

        /// <summary>
        /// Set EventListener first, because ThreadStart copies it into the controller when the
        /// thread begins.
        /// </summary>
        internal void Start()
        {
            this.thread = new MessageThread("Device Connection");
            this.thread.StartDelegate = ThreadStart;
            this.thread.StopDelegate = ThreadStop;
            this.thread.AddEventCallback(this.listenerQueue.DataAvailableEvent, ListenerQueueID, ThreadProcessSocketListenerMessage, 100);
            this.thread.AddEventCallback(this.serverQueue.DataAvailableEvent, ServerQueueID, ThreadProcessSocketServerMessage, 100);
            this.thread.AddTimer(TimerIntervalInMilliseconds, TimerID, ThreadProcessTimer, 100);
            this.thread.Start();
        }

        internal void Stop()
        {
            if (this.thread != null)
            {
                this.thread.Stop();
            }
        }

        /// <summary>
        /// RemoveAll runs before the loop, so a failed connection never gets another simulation
        /// step. Each remaining connection advances by 100 ms per tick; for example, three
        /// connections give three UpdateSimulation calls per tick and 30 a second.
        /// </summary>
        private void ThreadProcessTimer(int id)
        {
            // Closed connections have already released their device and are dropped here.
            this.clientConnections.RemoveAll(x => x.HasFailed);

            foreach (DeviceClientConnection connection in this.clientConnections)
            {
                DeviceConnectionController.Instance.UpdateSimulation(TimerIntervalInMilliseconds, connection.AssociatedSimulation);
            }
        }

        private void ThreadStart()
        {
            // The controller must exist before the listener starts, because it reports the
            // listener's outcome.
            DeviceConnectionController.CreateInstance();

            DeviceConnectionController.Instance.EventListener = this.EventListener;
            // Initialise comes before StartListener, so the controller has its configuration when
            // it reports the listener's outcome.
            DeviceConnectionController.Instance.Initialise(this.configuration);

            StartListener();
        }

        /// <summary>
        /// Stops the controller first, then the listener, and then closes the open client
        /// connections.
        /// </summary>
        private void ThreadStop()
        {
            DeviceConnectionController.Instance.Stop();

            StopListening();

            CloseAllConnections();
        }

        private void StartListener()
        {
            // Starts only when there is no listener or it is not listening on IPv4, so a second
            // call on a live listener does nothing.
            if ((listener == null) || (listener.ListeningV4 == false))
            {
                try
                {
                    // Listens on the configured port with a backlog of 5 pending connections.
                    this.listener = new ListenerSocket()
                    {
                        Port = configuration.Port,
                        Backlog = 5,
                    };

                    this.listener.CallerIF = new ListenerSocketAdapter(this.listenerQueue);

                    this.listener.StartListeningV4();
                    // Success is reported only after StartListeningV4 returns without throwing.
                    DeviceConnectionController.Instance.StartListener();
                }
                catch (Exception ex)
                {
                    DeviceConnectionController.Instance.StartListener(ex);
                    // A listener that fails to start stops the whole device connection thread,
                    // after the exception has been passed to the controller.
                    Stop();
                }
            }
        }

        private void StopListening()
        {
            if (this.listener != null)
            {
                this.listener.StopListeningV4();
            }
        }

        /// <summary>
        /// Closes each connection but leaves it in the list.
        /// </summary>
        private void CloseAllConnections()
        {
            foreach (DeviceClientConnection client in this.clientConnections)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Drains the listener queue until Dequeue returns null. New sockets become connections,
        /// failed accepts go to the controller, and anything else is traced.
        /// </summary>
        private void ThreadProcessSocketListenerMessage(int id)
        {
            SocketMessage message = this.listenerQueue.Dequeue();

            while (message != null)
            {
                if (message is NewServerSocketMessage)
                {
                    // Each connection frames typed MODBus requests and responses as the Simulator
                    // protocol does.
                    this.clientConnections.Add(new DeviceClientConnection((message as NewServerSocketMessage).ServerSocket, this.serverQueue, new SimulatorProtocolHandler()));
                }
                else if (message is AcceptFailedMessage)
                {
                    DeviceConnectionController.Instance.AcceptFailed(message as AcceptFailedMessage);
                }
                else
                {
                    Trace.WriteLine("Device connection has received unknown listener message : " + message.GetType().ToString());
                }

                message = this.listenerQueue.Dequeue();
            }
        }

        /// <summary>
        /// Drains the server queue, routing data and status to the connection found in the socket's
        /// UserData. Every client shares this one queue, so that lookup is what tells the clients
        /// apart.
        /// </summary>
        private void ThreadProcessSocketServerMessage(int id)
        {
            SocketMessage message = this.serverQueue.Dequeue();

            while (message != null)
            {
                if (message is DataReceivedSocketMessage)
                {
                    DataReceivedSocketMessage receivedMessage = message as DataReceivedSocketMessage;
                    // The socket's UserData holds its owning DeviceClientConnection.
                    DeviceClientConnection connection = receivedMessage.Socket.UserData as DeviceClientConnection;
                    connection.ProcessReceivedData(receivedMessage.ReceivedData);
                }
                else if (message is StatusSocketMessage)
                {
                    StatusSocketMessage statusMessage = message as StatusSocketMessage;
                    DeviceClientConnection connection = statusMessage.Socket.UserData as DeviceClientConnection;
                    connection.ProcessStatus(statusMessage.Type, statusMessage.Reason);
                }
                else
                {
                    Trace.WriteLine("Unknown server message : " + message.GetType().ToString());
                }

                message = this.serverQueue.Dequeue();
            }
        }
    }
}
