namespace Lorrator.MODTCP.LPService.MessageBusIF
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;

    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.Library.Factories;
    using Lorrator.Library.Interfaces.Bus;
    using Lorrator.MODTCP.LPService.Controller;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;

    using TP.Library.ProtocolHandlers;
    using TP.Library.Sockets.Connection;
    using TP.Library.Threading;
    using TP.Library.Threading.Sockets;

    /// <summary>
    ///     LPService message bus interface.
    /// </summary>
    public class LPServiceMessageBusSolder : IMessagePackage
    {
        #region Fields

        /// <summary>
        ///     LPService thread.
        /// </summary>
        private readonly LPServiceThread thread;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="LPServiceMessageBusSolder" /> class.
        /// </summary>
        /// <param name="configuration">LPService configuration.</param>
        public LPServiceMessageBusSolder(LPServiceConfiguration configuration)
        {
            // Creating the thread object starts nothing; no socket is opened and no thread runs
            // until Start is called by the message bus.
            this.thread = new LPServiceThread(configuration);
        }

        #endregion

        #region Lorrator.Library.Interfaces.Bus.IMessagePackage Members

        /// <summary>
        ///     Gets the stop priority (how early should the message package be stopped).
        /// </summary>
        public int StopPriority
        {
            get
            {
                // Zero is returned for every instance, so this package takes no earlier or later
                // place in the shutdown order than others with the same value.
                return 0;
            }
        }

        /// <summary>
        ///     Process generic message.
        /// </summary>
        /// <param name="message">Message to process.</param>
        public void ProcessMessage(GenericMessage message)
        {
            // Only queued here; the payload is routed later on the LPService thread, so this call
            // never blocks on routing or on the controller.
            this.thread.Enqueue(message);
        }

        /// <summary>
        ///     Start the message package.
        /// </summary>
        /// <param name="messageContextSwitch">Message context switch.</param>
        public void Start(IMessageContextSwitch messageContextSwitch)
        {
            this.thread.Start(messageContextSwitch);
        }

        /// <summary>
        ///     Stop the message package.
        /// </summary>
        public void Stop()
        {
            this.thread.Stop();
        }

        #endregion
    }

    /// <summary>
    ///     LPService message router class.
    /// </summary>
    internal class LPServiceMessageRouter
    {
        #region Methods

        /// <summary>
        ///     Visitor for test messages.
        /// </summary>
        /// <param name="payload">Test message.</param>
        internal void Visit(TestMessage payload)
        {
            // Runs on the LPService thread, so the controller singleton is only touched from that
            // thread by this path.
            LPServiceController.Instance.ProcessTestMessage(payload);
        }

        /// <summary>
        ///     Visitor for unknown messages.
        /// </summary>
        /// <param name="payload">Unknown message.</param>
        internal void Visit(object payload)
        {
            // Any payload type without a more specific Visit overload lands here and is only
            // traced, so new bus message types are silently ignored until an overload is added.
            Trace.WriteLine("LPService Message Router unknown payload : " + payload.GetType());
        }

        #endregion
    }

    /// <summary>
    ///     LPService thread.
    /// </summary>
    internal class LPServiceThread
    {
        #region Constants

        /// <summary>
        ///     Action queue identifier.
        /// </summary>
        private const int ThreadQueueID = 0;

        /// <summary>
        ///     Listener queue identifier.
        /// </summary>
        private const int ListenerQueueID = 1;

        /// <summary>
        ///     Server queue identifier.
        /// </summary>
        private const int ServerQueueID = 2;

        /// <summary>
        ///     Timer identifier.
        /// </summary>
        private const int TimerID = 1;

        #endregion

        #region Fields

        /// <summary>
        ///     Action queue.
        /// </summary>
        private readonly ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();

        /// <summary>
        ///     List of connections (to LPDAUs).
        /// </summary>
        private readonly List<ServiceProcessorConnection> clientConnections = new List<ServiceProcessorConnection>();

        /// <summary>
        ///     Listener thread queue.
        /// </summary>
        private readonly ThreadQueue<SocketMessage> listenerQueue = new ThreadQueue<SocketMessage>();

        /// <summary>
        ///     Server thread queue.
        /// </summary>
        private readonly ThreadQueue<SocketMessage> serverQueue = new ThreadQueue<SocketMessage>();

        /// <summary>
        ///     LPService configuration.
        /// </summary>
        private LPServiceConfiguration configuration;

        /// <summary>
        ///     Listener socket.
        /// </summary>
        private ListenerSocket listener;

        /// <summary>
        ///     Message context switch.
        /// </summary>
        private IMessageContextSwitch messageContextSwitch;

        /// <summary>
        ///     Message router.
        /// </summary>
        private LPServiceMessageRouter router;

        /// <summary>
        ///     Thread delegate.
        /// </summary>
        private MessageThread thread;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="LPServiceThread" /> class.
        /// </summary>
        /// <param name="configuration">Processor configuration.</param>
        internal LPServiceThread(LPServiceConfiguration configuration)
        {
            this.configuration = configuration;

            this.router = new LPServiceMessageRouter();
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Start the thread.
        /// </summary>
        /// <param name="messageContextSwitch">Message context switch.</param>
        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            // Stored before the thread starts because ThreadStart reads it to build the
            // controller's event listener.
            this.messageContextSwitch = messageContextSwitch;

            // Create the thread.
            this.thread = new MessageThread("LPService");

            // Set thread callbacks.
            this.thread.StartDelegate = this.ThreadStart;
            // The start and stop callbacks must be set before Start, since they run on the new
            // thread during its startup and shutdown.
            this.thread.StopDelegate = this.ThreadStop;

            // Add thread events.
            this.thread.AddEventCallback(this.actionQueue.DataAvailableEvent, ThreadQueueID, this.ThreadProcessMessage, 100);
            // Each queue is tied to its own event identifier so that arriving data wakes the
            // thread and calls the matching drain method; the identifiers must stay distinct from
            // one another.
            this.thread.AddEventCallback(this.listenerQueue.DataAvailableEvent, ListenerQueueID, this.ThreadProcessSocketListenerMessage, 100);
            this.thread.AddEventCallback(this.serverQueue.DataAvailableEvent, ServerQueueID, this.ThreadProcessSocketServerMessage, 100);

            // Add timer event.
            this.thread.AddTimer(5000, TimerID, this.ThreadProcessTimer, 100);

            // From here on, everything registered above runs on the LPService thread, including
            // the controller creation in ThreadStart.
            this.thread.Start();
        }

        /// <summary>
        ///     Stop the thread.
        /// </summary>
        internal void Stop()
        {
            // Stop may be called before Start, or from StartListener on the thread itself, so a
            // missing thread is tolerated.
            if (this.thread != null)
            {
                this.thread.Stop();
            }
        }

        /// <summary>
        ///     Close all LPDAU connections
        /// </summary>
        private void CloseAllConnections()
        {
            // The list is not pruned here; closed connections become Failed and are removed on the
            // next timer tick.
            foreach (var connection in this.clientConnections)
            {
                connection.Close();
            }
        }

        /// <summary>
        ///     Process message from client connections.
        /// </summary>
        /// <param name="message">New connection message.</param>
        private void ProcessListenerMessage(SocketMessage message)
        {
            if (message is NewServerSocketMessage)
            {
                // The constructor registers the connection as the socket's UserData, which
                // ProcessServerMessage relies on to route data and status back to it.
                var connection =
                    new ServiceProcessorConnection(
                        (message as NewServerSocketMessage).ServerSocket,
                        this.serverQueue,
                        new ASCIILengthPrefixXMLProtocolHandler(5));

                // Kept so the timer can prune failed connections and shutdown can close every open
                // one.
                this.clientConnections.Add(connection);
            }
            else if (message is AcceptFailedMessage)
            {
                // Accept failures are only reported; the listener is not restarted here.
                LPServiceController.Instance.AcceptFailed((AcceptFailedMessage)message);
            }
            else
            {
                Trace.WriteLine("LPService has received unknown listener message : " + message.GetType());
            }
        }

        /// <summary>
        ///     Process server message from a client.
        /// </summary>
        /// <param name="message">Server message.</param>
        public void ProcessServerMessage(SocketMessage message)
        {
            if (message is DataReceivedSocketMessage)
            {
                // Data and status arrive through the shared server queue, so the owning connection
                // is found through the socket's UserData set in the ServiceProcessorConnection
                // constructor.
                var receiveMessage = message as DataReceivedSocketMessage;
                var target = receiveMessage.Socket.UserData as ServiceProcessorConnection;
                target.ProcessReceivedData(receiveMessage.ReceivedData);
            }
            else if (message is StatusSocketMessage)
            {
                var statusMessage = message as StatusSocketMessage;
                var target = statusMessage.Socket.UserData as ServiceProcessorConnection;
                // Only send failure, receive failure and remote close change the connection; other
                // status types are ignored by ProcessStatus.
                target.ProcessStatus(statusMessage.Type, statusMessage.Reason);
            }
            else
            {
                Trace.WriteLine("Unknown server message : " + message.GetType());
            }
        }

        /// <summary>
        ///     Enqueue onto thread queue.
        /// </summary>
        /// <param name="item">Item to enqueue.</param>
        public void Enqueue(GenericMessage item)
        {
            this.actionQueue.Enqueue(item);
        }

        /// <summary>
        ///     Start the listener socket.
        /// </summary>
        private void StartListener()
        {
            // Does nothing while an IPv4 listener is already active, so calling it again does not
            // open a second socket on the port.
            if (this.listener == null || !this.listener.ListeningV4)
            {
                var port = this.configuration.Port;

                try
                {
                    // A backlog of 5 caps how many pending connections the operating system queues
                    // before they are accepted.
                    this.listener = new ListenerSocket { Port = port, Backlog = 5 };
                    this.listener.CallerIF = new ListenerSocketAdapter(this.listenerQueue);
                    this.listener.StartListeningV4();

                    LPServiceController.Instance.StartListener();
                }
                catch (Exception ex)
                {
                    // The controller reports the port from its stored configuration, so Initialise
                    // must run before this point, as ThreadStart ensures.
                    LPServiceController.Instance.StartListener(ex);

                    // If listening fails, the whole service thread is stopped rather than left
                    // running without a listener.
                    this.Stop();
                }
            }
        }

        /// <summary>
        ///     Stop the listener socket and close all connections.
        /// </summary>
        private void StopListener()
        {
            // Connections are closed only when the listener was actually listening; otherwise they
            // are left as they are.
            if (this.listener != null && this.listener.ListeningV4)
            {
                this.StopListening();
                this.CloseAllConnections();
            }
        }

        /// <summary>
        ///     Stop the listener socket.
        /// </summary>
        private void StopListening()
        {
            if (this.listener != null)
            {
                this.listener.StopListeningV4();
            }
        }

        /// <summary>
        ///     Start the thread.
        /// </summary>
        private void ThreadStart()
        {
            // The controller is created on the service thread; CreateInstance keeps any existing
            // instance, so a restart reuses the same controller.
            LPServiceController.CreateInstance();

            LPServiceController.Instance.EventListener = EventFactory.Listener(this.messageContextSwitch);
            // Must come before StartListener because the failure report reads the configured port
            // from the controller.
            LPServiceController.Instance.Initialise(this.configuration);

            this.StartListener();
        }

        /// <summary>
        ///     Stop the thread.
        /// </summary>
        private void ThreadStop()
        {
            // Runs on the service thread during shutdown, before the sockets are closed.
            LPServiceController.Instance.Stop();

            this.StopListening();
            this.CloseAllConnections();
        }

        /// <summary>
        ///     Thread event processing.
        /// </summary>
        /// <param name="id">Event identifier.</param>
        private void ThreadProcessMessage(int id)
        {
            // Dequeue the messages.
            var item = this.actionQueue.Dequeue();
            // Drains every queued item in one wake-up; a single routing failure is traced and does
            // not stop the remaining items.
            while (item != null)
            {
                try
                {
                    ((dynamic)this.router).Visit((dynamic)item.Payload);
                }
                catch (Exception ex)
                {
                    // Exceptions thrown while routing, including from a dynamic dispatch that
                    // finds no usable Visit overload, are traced and the message is dropped.
                    Trace.WriteLine("UploadThread error routing message : " + ex.Message);
                }

                item = this.actionQueue.Dequeue();
            }
        }

        /// <summary>
        ///     Thread timer processing.
        /// </summary>
        /// <param name="id">Timer ID.</param>
        private void ThreadProcessTimer(int id)
        {
            // Fires about every 5000 ms on the service thread.
            LPServiceController.Instance.ProcessTimer();

            // Remove any closed client connections
            var index = 0;
            while (index < this.clientConnections.Count)
            {
                // The index advances only when nothing was removed, because RemoveAt shifts the
                // next element into the current slot.
                if (this.clientConnections[index].IsFailed)
                {
                    this.clientConnections.RemoveAt(index);
                }
                else
                {
                    index++;
                }
            }
        }

        /// <summary>
        ///     Thread server event processing.
        /// </summary>
        /// <param name="id">Event ID.</param>
        private void ThreadProcessSocketServerMessage(int id)
        {
            // Dequeue the messages.
            var message = this.serverQueue.Dequeue();
            // Drains every queued message in one wake-up, so several socket events are handled per
            // signal.
            while (message != null)
            {
                this.ProcessServerMessage(message);
                message = this.serverQueue.Dequeue();
            }
        }

        /// <summary>
        ///     Thread listener event processing.
        /// </summary>
        /// <param name="id">Event ID.</param>
        private void ThreadProcessSocketListenerMessage(int id)
        {
            // Dequeue the messages.
            var message = this.listenerQueue.Dequeue();
            // The loop ends when Dequeue returns null, meaning the queue is empty.
            while (message != null)
            {
                this.ProcessListenerMessage(message);
                message = this.listenerQueue.Dequeue();
            }
        }

        #endregion
    }

    /// <summary>
    ///     LPService processor connection.
    /// </summary>
    internal class ServiceProcessorConnection
    {
        #region Enums

        /// <summary>
        ///     ServiceProcessorConnection states.
        /// </summary>
        private enum ClientConnectionState
        {
            /// <summary>
            ///     Idle state.
            /// </summary>
            Idle,

            /// <summary>
            ///     Running state.
            /// </summary>
            Running,

            /// <summary>
            ///     Failed state.
            /// </summary>
            Failed
        }

        #endregion

        #region Constants

        /// <summary>
        ///     Remote end point closed.
        /// </summary>
        private const string remoteEndpointClosed = "Remote end pint closed";

        /// <summary>
        ///     Processing receive failure.
        /// </summary>
        private const string receiveFailed = "Received failed";

        /// <summary>
        ///     Processing receive of invalid data.
        /// </summary>
        private const string invalidReceived = "Invalid received";

        /// <summary>
        ///     Unknown message received.
        /// </summary>
        private const string unknownMessage = "Unknown message";

        /// <summary>
        ///     Processing send failure.
        /// </summary>
        private const string sendFailed = "Send failed";

        #endregion

        #region Fields

        /// <summary>
        ///     Remote end point.
        /// </summary>
        private EndPoint remote;

        /// <summary>
        ///     Connection socket.
        /// </summary>
        private ServerSocket socket;

        /// <summary>
        ///     Connection state.
        /// </summary>
        private ServiceProcessorConnection.ClientConnectionState socketState;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ServiceProcessorConnection" /> class.
        /// </summary>
        /// <param name="serverQueue">Server socket thread queue.</param>
        /// <param name="socket">Server socket.</param>
        /// <param name="dataProtocolHandler">Data protocol handler.</param>
        public ServiceProcessorConnection(ServerSocket socket, ThreadQueue<SocketMessage> serverQueue, DataProtocolHandler dataProtocolHandler)
        {
            // Gives each connection a distinct identity independent of its remote end point, which
            // can repeat when a unit reconnects.
            this.Identifier = Guid.NewGuid();
            
            // Captured up front so Close can still report the end point after the socket has been
            // shut.
            this.remote = socket.Socket.RemoteEndPoint;
            
            this.socket = socket;
            
            // The back reference has to be set before StartProcessing, otherwise messages arriving
            // early could not be mapped back to this connection.
            this.socket.UserData = this;
            this.socket.DataProtocolHandler = dataProtocolHandler;
            this.socket.CallerIF = new ServerSocketAdapter(serverQueue);
            // Processing starts last, once the protocol handler and adapter are in place.
            this.socket.StartProcessing();
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets a value indicating whether the connection is failed.
        /// </summary>
        public bool IsFailed
        {
            get
            {
                return this.socketState == ClientConnectionState.Failed;
            }
        }

        /// <summary>
        ///     Gets or sets a unique identifier.
        /// </summary>
        public Guid Identifier { get; private set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Close the connection.
        /// </summary>
        public void Close()
        {
            // A failed connection was closed when it failed.
            if (this.IsFailed)
            {
                return;
            }

            LPServiceController.Instance.ConnectionClosed(this.remote);
            
            this.socket.Close();

            // Once Failed, the connection ignores further received data, and the timer removes it
            // from the connection list.
            this.socketState = ClientConnectionState.Failed;
        }

        /// <summary>
        ///     Process received data.
        /// </summary>
        /// <param name="receivedData">Received data.</param>
        public void ProcessReceivedData(object receivedData)
        {
            // Data that was already queued after a failure is discarded instead of being processed
            // again.
            if (!this.IsFailed)
            {
                try
                {
                    // Runtime dispatch picks a Process overload by the decoded message's type;
                    // only the object overload is present, so every decoded message currently
                    // fails the connection.
                    this.Process((dynamic)receivedData);
                }
                catch (Exception ex)
                {
                    // Any exception while handling data closes the connection instead of reaching
                    // the service thread.
                    this.FailConnection(receiveFailed, ex.Message);
                }
            }
        }
        
        /// <summary>
        ///     Process any unknown message.
        /// </summary>
        /// <param name="obj">Unknown object.</param>
        internal void Process(object obj)
        {
            // A message type with no handler is treated as a protocol error, and the whole
            // connection is dropped.
            FailConnection(unknownMessage, obj.GetType().ToString());
        }
        
        /// <summary>
        ///     Process a connection status message.
        /// </summary>
        /// <param name="status">Connection status.</param>
        /// <param name="reason">Reason for status.</param>
        public void ProcessStatus(StatusSocketMessage.SocketStatusType status, string reason)
        {
            // Status types without a case here, such as successful ones, leave the connection
            // open.
            switch (status)
            {
                case StatusSocketMessage.SocketStatusType.SendFailed:
                    this.FailConnection(sendFailed, reason);
                    break;

                case StatusSocketMessage.SocketStatusType.ReceiveFailed:
                    this.FailConnection(receiveFailed, reason);
                    break;

                case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
                    this.FailConnection(remoteEndpointClosed);
                    break;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Fail the connection.
        /// </summary>
        private void FailConnection(string reason)
        {
            Trace.WriteLine("Connection failed : " + reason);
            
            // Close may be called more than once for the same connection, for example on a
            // failure and then again at shutdown; only the first call notifies the controller and
            // closes the socket.
            this.Close();
        }

        /// <summary>
        ///     Fail the connection.
        /// </summary>
        private void FailConnection(string reason, string failure)
        {
            // For example, ("Send failed", "timeout") becomes "Send failed. timeout.".
            this.FailConnection(string.Format("{0}. {1}.", reason, failure));
        }

        #endregion
    }
}
