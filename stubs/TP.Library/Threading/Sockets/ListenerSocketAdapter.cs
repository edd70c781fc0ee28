// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using TP.Library.Sockets.Connection;

namespace TP.Library.Threading.Sockets
{
    /// <summary>
    /// The CallerIF of a ListenerSocket: it queues each accepted connection as a
    /// <see cref="NewServerSocketMessage"/> and each accept error as an
    /// <see cref="AcceptFailedMessage"/>.
    /// </summary>
    public class ListenerSocketAdapter : IListenerSocketIF
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ListenerSocketAdapter"/> class.
        /// </summary>
        /// <param name="notificationQueue">The queue the messages go to.</param>
        public ListenerSocketAdapter(ThreadQueue<SocketMessage> notificationQueue)
        {
            this.NotificationQueue = notificationQueue;
        }

        /// <summary>
        /// Gets the queue the messages go to.
        /// </summary>
        protected ThreadQueue<SocketMessage> NotificationQueue { get; private set; }

        /// <summary>
        /// Queues a <see cref="NewServerSocketMessage"/>.
        /// </summary>
        public void NewConnection(ListenerSocket listener, ServerSocket socket)
        {
            this.NotificationQueue.Enqueue(new NewServerSocketMessage(socket));
        }

        /// <summary>
        /// Queues an <see cref="AcceptFailedMessage"/>.
        /// </summary>
        public void AcceptFailed(ListenerSocket listener, string reason)
        {
            this.NotificationQueue.Enqueue(new AcceptFailedMessage(reason));
        }
    }
}
