/*
 * Runs the status service on one MessageThread. Bus messages, listener socket events, client
 * socket events and a one-second timer each get a callback registered on that thread, and each
 * callback drains its own queue. ThreadStart creates StatusController, injects this object as its
 * ICommsTalker and an event listener, then opens the TCP listener. Accepted sockets become
 * ServerClientConnection objects kept in clientConnections. Connections that have failed are
 * pruned after each batch of server messages. Outgoing data is deep-copied before it is written to
 * clients.
 */
namespace Lorrator.StatusProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.Factories;
    using Lorrator.Library.Interfaces.Bus;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.StatusLibrary.DataEntities;
    using Lorrator.StatusLibrary.Protocols;
    using Lorrator.StatusProcessor.Control;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using TP.Library.Helpers;
    using TP.Library.Sockets.Connection;
    using TP.Library.Threading;
    using TP.Library.Threading.Sockets;

    internal class StatusThread : ICommsTalker
    {
        /// <summary>
        /// These IDs are passed back to the callbacks, but none of the callbacks here read them.
        /// </summary>
        private const int ThreadQueueID = 0;
        private const int ListenerQueueID = 1;
        private const int ServerQueueID = 2;
        private const int TimerID = 1;

        private StatusConfiguration configuration;
        private StatusMessageRouter router;
        private IMessageContextSwitch messageContextSwitch;
        /// <summary>
        /// Also passed to ProcessTimer as the elapsed time per tick.
        /// </summary>
        private const int TimerIntervalInMilliseconds = 1000;
        private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
        private MessageThread thread;

        private ListenerSocket listener;
        private ThreadQueue<SocketMessage> listenerQueue = new ThreadQueue<SocketMessage>();
        private ThreadQueue<SocketMessage> serverQueue = new ThreadQueue<SocketMessage>();
        private List<ServerClientConnection> clientConnections = new List<ServerClientConnection>();

        internal StatusThread(StatusConfiguration configuration)
        {
            this.configuration = configuration;
            this.router = new StatusMessageRouter();
        }

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            this.messageContextSwitch = messageContextSwitch;

            // All callbacks and the timer are registered before the thread starts. StartDelegate
            // and StopDelegate make ThreadStart and ThreadStop run under the thread's control.
            this.thread = new MessageThread("Status");
            this.thread.StartDelegate = ThreadStart;
            this.thread.StopDelegate = ThreadStop;
            this.thread.AddEventCallback(this.actionQueue.DataAvailableEvent, ThreadQueueID, new MessageThread.MessageThreadDelegate(this.ThreadProcessMessage), 100);
            this.thread.AddEventCallback(this.listenerQueue.DataAvailableEvent, ListenerQueueID, ThreadProcessSocketListenerMessage, 100);
            this.thread.AddEventCallback(this.serverQueue.DataAvailableEvent, ServerQueueID, ThreadProcessSocketServerMessage, 100);
            this.thread.AddTimer(TimerIntervalInMilliseconds, TimerID, ThreadProcessTimer, 100);
            this.thread.Start();
        }

        /// <summary>
        /// Does nothing if Start was never called.
        /// </summary>
        internal void Stop()
        {
            if (this.thread != null)
            {
                this.thread.Stop();
            }
        }

        private void ThreadProcessTimer(int id)
        {
            StatusController.Instance.ProcessTimer(TimerIntervalInMilliseconds);
        }

        /// <summary>
        /// Drains the bus queue until Dequeue returns null. The router and the payload are both
        /// dynamic, so Visit is bound to the payload's runtime type. An exception from one message
        /// is traced and the loop carries on with the next.
        /// </summary>
        private void ThreadProcessMessage(int id)
        {
            GenericMessage message = this.actionQueue.Dequeue();

            while (message != null)
            {
                try
                {
                    ((dynamic)this.router).Visit((dynamic)message.Payload);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Status error routing message : " + ex.Message);
                }

                message = this.actionQueue.Dequeue();
            }
        }

        /// <summary>
        /// Called from the bus side; the message is only queued here and routed later by
        /// ThreadProcessMessage.
        /// </summary>
        public void Enqueue(GenericMessage item)
        {
            this.actionQueue.Enqueue(item);
        }

        /// <summary>
        /// The controller must exist before its properties are set. EventListener and CommsTalker
        /// are set before Initialise so that its port message is logged. The listener is opened
        /// last, so NewConnection finds a ready controller.
        /// </summary>
        private void ThreadStart()
        {
            StatusController.CreateInstance();

            StatusController.Instance.EventListener = EventFactory.Listener(this.messageContextSwitch);
            StatusController.Instance.CommsTalker = this;
            StatusController.Instance.Initialise(this.configuration);

            StartListener();
        }

        /// <summary>
        /// Stops the controller first, then stops accepting, then closes the existing clients.
        /// </summary>
        private void ThreadStop()
        {
            StatusController.Instance.Stop();

            StopListening();

            CloseAllConnections();
        }

        private void StartListener()
        {
            // A listener is only created when there is none or it is not listening on IPv4.
            if ((listener == null) || (listener.ListeningV4 == false))
            {
                int port = configuration.Port;

                try
                {
                    this.listener = new ListenerSocket()
                    {
                        Port = port,
                        Backlog = 5,
                    };

                    // The adapter posts accepted sockets and accept failures to listenerQueue,
                    // which ThreadProcessSocketListenerMessage drains.
                    this.listener.CallerIF = new ListenerSocketAdapter(this.listenerQueue);

                    this.listener.StartListeningV4();
                    StatusController.Instance.StartListener();
                }
                catch (Exception ex)
                {
                    // If listening fails, the error is reported and the whole thread is stopped.
                    StatusController.Instance.StartListener(ex);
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

        private void CloseAllConnections()
        {
            foreach (ServerClientConnection client in this.clientConnections)
            {
                client.Close();
            }
        }

        private void ThreadProcessSocketListenerMessage(int id)
        {
            SocketMessage message = this.listenerQueue.Dequeue();

            while (message != null)
            {
                ProcessListenerMessage(message);

                message = this.listenerQueue.Dequeue();
            }
        }

        private void ProcessListenerMessage(SocketMessage message)
        {
            if (message is NewServerSocketMessage)
            {
                // Each client gets its own StatusProtocolHandler but shares serverQueue. It is
                // added to the list before NewConnection, so the snapshot sent to its Remote
                // endpoint can find it.
                ServerClientConnection scc = new ServerClientConnection((message as NewServerSocketMessage).ServerSocket, this.serverQueue, new StatusLibrary.Protocols.StatusProtocolHandler());
                this.clientConnections.Add(scc);
                StatusController.Instance.NewConnection(scc.Remote);
            }
            else if (message is AcceptFailedMessage)
            {
                StatusController.Instance.AcceptFailed(message as AcceptFailedMessage);
            }
            else
            {
                Trace.WriteLine("Status has received unknown listener message : " + message.GetType().ToString());
            }
        }

        private void ThreadProcessSocketServerMessage(int id)
        {
            SocketMessage message = this.serverQueue.Dequeue();

            while (message != null)
            {
                ProcessServerMessage(message);

                message = this.serverQueue.Dequeue();
            }

            // Connections closed by the messages above are dropped, so no broadcast reaches them.
            this.clientConnections.RemoveAll(x => x.HasFailed);
        }

        public void ProcessServerMessage(SocketMessage message)
        {
            if (message is DataReceivedSocketMessage)
            {
                DataReceivedSocketMessage receivedMessage = message as DataReceivedSocketMessage;
                // Each socket's UserData is expected to hold its ServerClientConnection.
                ServerClientConnection connection = receivedMessage.Socket.UserData as ServerClientConnection;
                connection.ProcessReceivedData(receivedMessage.ReceivedData);
            }
            else if (message is StatusSocketMessage)
            {
                StatusSocketMessage statusMessage = message as StatusSocketMessage;
                ServerClientConnection connection = statusMessage.Socket.UserData as ServerClientConnection;
                connection.ProcessStatus(statusMessage.Type, statusMessage.Reason);
            }
            else
            {
                Trace.WriteLine("Unknown server message : " + message.GetType().ToString());
            }
        }

        /// <summary>
        /// Nothing is sent for a null or empty list. Each device is deep-copied once per call, and
        /// the same copies go to every chosen client, detached from the records the controller
        /// keeps updating.
        /// </summary>
        void ICommsTalker.Send(System.Net.EndPoint connection, List<DeviceInformation> deviceList)
        {
            if ((deviceList != null) && (deviceList.Count > 0))
            {
                List<DeviceInformation> copyList = new List<DeviceInformation>();

                if (deviceList != null)
                {                    
                    foreach (DeviceInformation s in deviceList)
                    {
                        copyList.Add(CloneHelper.DeepCopy(s) as DeviceInformation);
                    }
                }

                List<ServerClientConnection> useClients;

                // A null endpoint broadcasts to all clients. Otherwise == compares EndPoint
                // references, so the endpoint must be the object a connection exposes as Remote;
                // no match sends nothing.
                if (connection == null)
                {
                    useClients = this.clientConnections;
                }
                else
                {
                    useClients = new List<ServerClientConnection>();

                    var scc = clientConnections.FirstOrDefault(x => x.Remote == connection);

                    if (scc != null)
                    {
                        useClients.Add(scc);
                    }
                }

                // Each client receives one message per device, in list order.
                foreach (var scc in useClients)
                {
                    foreach (var dev in copyList)
                    {
                        scc.Send(dev);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is sent for a null collection or one with no results. The copy keeps the ID and
        /// deep-copies each result.
        /// </summary>
        void ICommsTalker.Send(System.Net.EndPoint connection, StatusCollection resultCollection)
        {
            if ((resultCollection != null) && (resultCollection.Results.Count > 0))
            {
                StatusCollection copyCollection = new StatusCollection() { ID = resultCollection.ID, Results = new List<StatusResult>() };

                foreach (StatusResult s in resultCollection.Results)
                {
                    copyCollection.Results.Add(CloneHelper.DeepCopy(s) as StatusResult);
                }

                List<ServerClientConnection> useClients;

                if (connection == null)
                {
                    useClients = this.clientConnections;
                }
                else
                {
                    useClients = new List<ServerClientConnection>();

                    var scc = clientConnections.FirstOrDefault(x => x.Remote == connection);

                    if (scc != null)
                    {
                        useClients.Add(scc);
                    }
                }

                foreach (var scc in useClients)
                {
                    // The whole collection goes to each client as a single message.
                    scc.Send(copyCollection);
                }
            }
        }
    }
}
