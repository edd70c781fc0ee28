/*
 * Runs the live update server on its own MessageThread. Bus messages come in through Enqueue and
 * are routed by payload type. The listening socket's accept events and each client's data and
 * status events arrive through their own queues, and the one-second timer removes failed clients.
 * ThreadStart makes this object the controller's CommsTalker and starts listening, so results the
 * controller receives are broadcast by Send to every client still running.
 */
namespace Lorrator.LiveUpdateProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.DataEntities.Messages.Database;
    using Lorrator.Library.Factories;
    using Lorrator.Library.Interfaces.Bus;
    using Lorrator.LiveUpdateProcessor.Control;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using TP.Library.ProtocolHandlers;
    using TP.Library.Sockets.Connection;
    using TP.Library.Threading;
    using TP.Library.Threading.Sockets;

    /// <summary>
    /// Owns the live update thread, its three queues, the timer and the client list; the client list
    /// and controller are touched only from this thread's callbacks.
    /// </summary>
    internal class LiveUpdateThread : ICommsTalker
    {
        /// <summary>
        /// These IDs tag the callbacks; the callbacks here ignore the id they are passed.
        /// </summary>
        private const int ThreadQueueID = 0;
        private const int ListenerQueueID = 1;
        private const int ServerQueueID = 2;
        private const int TimerID = 1;
        private const int TimerIntervalInMilliseconds = 1000;

        private LiveUpdateConfiguration configuration;
        private LiveUpdateMessageRouter router;
        private IMessageContextSwitch messageContextSwitch;
        /// <summary>
        /// Filled by Enqueue and emptied by ThreadProcessMessage on this thread.
        /// </summary>
        private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
        private MessageThread thread;

        private ListenerSocket listener;
        private ThreadQueue<SocketMessage> listenerQueue = new ThreadQueue<SocketMessage>();
        private ThreadQueue<SocketMessage> serverQueue = new ThreadQueue<SocketMessage>();
        /// <summary>
        /// Clients are added when the listener accepts a connection and removed by the timer. A
        /// failed client stays in the list until the next tick.
        /// </summary>
        private List<LiveUpdateClientConnection> clientConnections = new List<LiveUpdateClientConnection>();

        internal LiveUpdateThread(LiveUpdateConfiguration configuration)
        {
            this.configuration = configuration;
            this.router = new LiveUpdateMessageRouter();
        }

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            // The context switch has to be stored before the thread starts, because ThreadStart
            // builds the EventListener from it.
            this.messageContextSwitch = messageContextSwitch;

            this.thread = new MessageThread("Live Update");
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
                this.thread.Stop();
            }
        }

        /// <summary>
        /// Callers on other threads only queue the message; it is handled on the live update
        /// thread.
        /// </summary>
        public void Enqueue(GenericMessage item)
        {
            this.actionQueue.Enqueue(item);
        }

        private void ThreadStart()
        {
            LiveUpdateController.CreateInstance();

            LiveUpdateController.Instance.EventListener = EventFactory.Listener(this.messageContextSwitch);
            LiveUpdateController.Instance.CommsTalker = this;
            LiveUpdateController.Instance.Initialise(this.configuration);

            try
            {
                // Listens on the configured port with a backlog of five pending connections.
                this.listener = new ListenerSocket()
                {
                    Port = this.configuration.Port,
                    Backlog = 5,
                };

                this.listener.CallerIF = new ListenerSocketAdapter(this.listenerQueue);
                this.listener.StartListeningV4();
                // Success is reported only when StartListeningV4 returns without throwing.
                LiveUpdateController.Instance.StartListener();
            }
            catch (Exception ex)
            {
                LiveUpdateController.Instance.StartListener(ex);
                // A failed listen is reported and then stops the whole thread.
                Stop();
            }
        }

        /// <summary>
        /// Stops listening and then closes every client still in the list, including failed ones.
        /// </summary>
        private void ThreadStop()
        {
            if (this.listener != null)
            {
                this.listener.StopListeningV4();
            }

            foreach (LiveUpdateClientConnection client in this.clientConnections)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Drops the connections that have failed or closed.
        /// </summary>
        private void ThreadProcessTimer(int id)
        {
            // For example, with three clients of which one has failed, two remain after the tick.
            this.clientConnections.RemoveAll(x => x.HasFailed);
        }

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
                    Trace.WriteLine("Live update error routing message : " + ex.Message);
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
                    // Results go out in the same framing as the status server's: 5-digit length,
                    // class name, XML.
                    this.clientConnections.Add(new LiveUpdateClientConnection((message as NewServerSocketMessage).ServerSocket, this.serverQueue, new ASCIILengthPlusClassNamePrefixXMLProtocolHandler(5)));
                }
                else if (message is AcceptFailedMessage)
                {
                    // A failed accept is only reported; listening carries on.
                    LiveUpdateController.Instance.AcceptFailed(message as AcceptFailedMessage);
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
                    // Received data goes to the owning connection to be handled.
                    DataReceivedSocketMessage receivedMessage = message as DataReceivedSocketMessage;
                    (receivedMessage.Socket.UserData as LiveUpdateClientConnection).ProcessReceivedData(receivedMessage.ReceivedData);
                }
                else if (message is StatusSocketMessage)
                {
                    StatusSocketMessage statusMessage = message as StatusSocketMessage;
                    (statusMessage.Socket.UserData as LiveUpdateClientConnection).ProcessStatus(statusMessage.Type, statusMessage.Reason);
                }

                message = this.serverQueue.Dequeue();
            }
        }

        /// <summary>
        /// Sends the results to every client still running.
        /// </summary>
        void ICommsTalker.Send(DatabaseNewResults results)
        {
            // Clients that failed since the last timer tick are skipped here until the timer
            // removes them.
            foreach (var client in this.clientConnections)
            {
                if (!client.HasFailed)
                {
                    client.Send(results);
                }
            }
        }
    }
}
