/*
 * Runs the upload TCP server on one MessageThread. Bus messages, listener events and per-client
 * socket events each arrive on their own queue and are drained by their own callback. ThreadStart
 * prepares the UploadController singleton and starts listening. Each new socket becomes an
 * UploadClientConnection in clientConnections, and data and status events find their owning
 * connection through the socket's UserData. A one-second timer prunes failed connections, and
 * ThreadStop stops the listener and closes the remaining clients.
 */
namespace Lorrator.UploadProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.Factories;
    using Lorrator.Library.Interfaces.Bus;
    using Lorrator.UploadProcessor.Control;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using TP.Library.Sockets.Connection;
    using TP.Library.Threading;
    using TP.Library.Threading.Sockets;

    /// <summary>
    /// Owns the upload thread, its three queues, the timer and the client list; the client list
    /// and controller are touched only from this thread's callbacks.
    /// </summary>
    internal class UploadThread
    {
        private const int ThreadQueueID = 0;
        private const int ListenerQueueID = 1;
        private const int ServerQueueID = 2;
        /// <summary>
        /// Shares the value 1 with ListenerQueueID; the callbacks here ignore their id argument.
        /// </summary>
        private const int TimerID = 1;
        private const int TimerIntervalInMilliseconds = 1000;

        private UploadConfiguration configuration;
        private UploadMessageRouter router;
        private IMessageContextSwitch messageContextSwitch;
        private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
        private MessageThread thread;

        private ListenerSocket listener;
        private ThreadQueue<SocketMessage> listenerQueue = new ThreadQueue<SocketMessage>();
        private ThreadQueue<SocketMessage> serverQueue = new ThreadQueue<SocketMessage>();
        /// <summary>
        /// Added to by the listener callback, pruned by the timer and closed by ThreadStop.
        /// </summary>
        private List<UploadClientConnection> clientConnections = new List<UploadClientConnection>();

        internal UploadThread(UploadConfiguration configuration)
        {
            this.configuration = configuration;
            this.router = new UploadMessageRouter();
        }

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            // Stored for ThreadStart, which builds the controller's event listener from it.
            this.messageContextSwitch = messageContextSwitch;

            this.thread = new MessageThread("Upload");
            this.thread.StartDelegate = ThreadStart;
            this.thread.StopDelegate = ThreadStop;
            this.thread.AddEventCallback(this.actionQueue.DataAvailableEvent, ThreadQueueID, ThreadProcessMessage, 100);
            this.thread.AddEventCallback(this.listenerQueue.DataAvailableEvent, ListenerQueueID, ThreadProcessSocketListenerMessage, 100);
            this.thread.AddEventCallback(this.serverQueue.DataAvailableEvent, ServerQueueID, ThreadProcessSocketServerMessage, 100);
            this.thread.AddTimer(TimerIntervalInMilliseconds, TimerID, ThreadProcessTimer, 100);
            this.thread.Start();
        }

        internal void Stop()
        {
            if (this.thread != null)
            {
                // Also called from ThreadStart after a failed listen, that is, from within the
                // thread being stopped.
                this.thread.Stop();
            }
        }

        public void Enqueue(GenericMessage item)
        {
            // Only queues the message; it is routed later on the upload thread by
            // ThreadProcessMessage.
            this.actionQueue.Enqueue(item);
        }

        private void ThreadStart()
        {
            // The controller has to exist and be initialised before listening starts, because
            // StartListener and the later callbacks read its configuration.
            UploadController.CreateInstance();

            UploadController.Instance.EventListener = EventFactory.Listener(this.messageContextSwitch);
            UploadController.Instance.Initialise(this.configuration);

            try
            {
                // A backlog of 5 limits how many pending connections the listening socket holds
                // before they are accepted.
                this.listener = new ListenerSocket()
                {
                    Port = this.configuration.Port,
                    Backlog = 5,
                };

                this.listener.CallerIF = new ListenerSocketAdapter(this.listenerQueue);
                // Listens on IPv4 only; success is reported only if this call returns without
                // throwing.
                this.listener.StartListeningV4();
                UploadController.Instance.StartListener();
            }
            catch (Exception ex)
            {
                UploadController.Instance.StartListener(ex);
                // A failed listen is reported and then stops the whole thread.
                Stop();
            }
        }

        private void ThreadStop()
        {
            if (this.listener != null)
            {
                this.listener.StopListeningV4();
            }

            // Every client still in the list is closed here, including failed ones the timer has
            // not yet removed; the list itself is not cleared.
            foreach (UploadClientConnection client in this.clientConnections)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Drops the connections that have failed or closed.
        /// </summary>
        private void ThreadProcessTimer(int id)
        {
            // Example: with three connections of which one has HasFailed set, two remain after the
            // tick, so a failed connection can stay in the list for up to 1000 ms.
            this.clientConnections.RemoveAll(x => x.HasFailed);
        }

        private void ThreadProcessMessage(int id)
        {
            GenericMessage message = this.actionQueue.Dequeue();

            while (message != null)
            {
                // An error while routing one message is traced, and the loop continues with the
                // next message.
                try
                {
                    ((dynamic)this.router).Visit((dynamic)message.Payload);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Upload error routing message : " + ex.Message);
                }

                message = this.actionQueue.Dequeue();
            }
        }

        private void ThreadProcessSocketListenerMessage(int id)
        {
            SocketMessage message = this.listenerQueue.Dequeue();

            while (message != null)
            {
                if (message is NewServerSocketMessage)
                {
                    // The connection is given serverQueue, so its socket events are handled by
                    // ThreadProcessSocketServerMessage.
                    this.clientConnections.Add(new UploadClientConnection((message as NewServerSocketMessage).ServerSocket, this.serverQueue));
                }
                else if (message is AcceptFailedMessage)
                {
                    // Accept failures leave the listener running and are only reported.
                    UploadController.Instance.AcceptFailed(message as AcceptFailedMessage);
                }

                message = this.listenerQueue.Dequeue();
            }
        }

        private void ThreadProcessSocketServerMessage(int id)
        {
            SocketMessage message = this.serverQueue.Dequeue();

            while (message != null)
            {
                // The socket's UserData holds its owning connection.
                if (message is DataReceivedSocketMessage)
                {
                    DataReceivedSocketMessage receivedMessage = message as DataReceivedSocketMessage;
                    (receivedMessage.Socket.UserData as UploadClientConnection).ProcessReceivedData(receivedMessage.ReceivedData);
                }
                else if (message is StatusSocketMessage)
                {
                    // Status changes go to the connection itself, and its HasFailed flag, read by
                    // the timer, decides when it leaves the list.
                    StatusSocketMessage statusMessage = message as StatusSocketMessage;
                    (statusMessage.Socket.UserData as UploadClientConnection).ProcessStatus(statusMessage.Type, statusMessage.Reason);
                }

                message = this.serverQueue.Dequeue();
            }
        }
    }
}
