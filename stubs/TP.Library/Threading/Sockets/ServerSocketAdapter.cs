// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using TP.Library.Sockets;

namespace TP.Library.Threading.Sockets
{
    /// <summary>
    /// The CallerIF of a ServerSocket: it queues data and failures as
    /// <see cref="SocketMessage"/>s for the owner's thread.
    /// </summary>
    public class ServerSocketAdapter : ISocketDataCallbackIF
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerSocketAdapter"/> class.
        /// </summary>
        /// <param name="notificationQueue">The queue the messages go to.</param>
        public ServerSocketAdapter(ThreadQueue<SocketMessage> notificationQueue)
        {
            this.NotificationQueue = notificationQueue;
        }

        /// <summary>
        /// Gets the queue the messages go to.
        /// </summary>
        protected ThreadQueue<SocketMessage> NotificationQueue { get; private set; }

        /// <summary>
        /// Queues a <see cref="DataReceivedSocketMessage"/>.
        /// </summary>
        public void DataReceived(BaseSocket socket, object receivedData, int receivedDataLength)
        {
            this.NotificationQueue.Enqueue(new DataReceivedSocketMessage(socket, receivedData, receivedDataLength));
        }

        /// <summary>
        /// Queues a ReceiveFailed status.
        /// </summary>
        public void ReceiveFailed(BaseSocket socket, string reason)
        {
            this.NotificationQueue.Enqueue(new StatusSocketMessage(socket, StatusSocketMessage.SocketStatusType.ReceiveFailed, reason));
        }

        /// <summary>
        /// Queues a SendFailed status.
        /// </summary>
        public void SendFailed(BaseSocket socket, string reason)
        {
            this.NotificationQueue.Enqueue(new StatusSocketMessage(socket, StatusSocketMessage.SocketStatusType.SendFailed, reason));
        }

        /// <summary>
        /// Queues a RemoteEndPointClosed status.
        /// </summary>
        public void RemoteEndPointClosed(BaseSocket socket)
        {
            this.NotificationQueue.Enqueue(new StatusSocketMessage(socket, StatusSocketMessage.SocketStatusType.RemoteEndPointClosed, string.Empty));
        }
    }
}
