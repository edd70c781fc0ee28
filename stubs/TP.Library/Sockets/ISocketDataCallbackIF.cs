// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.Sockets
{
    /// <summary>
    /// What a connected socket reports to its owner. Calls come on I/O threads; none comes for a
    /// connection after it has been closed.
    /// </summary>
    public interface ISocketDataCallbackIF
    {
        /// <summary>
        /// A whole message has been received.
        /// </summary>
        /// <param name="socket">The socket that received it.</param>
        /// <param name="receivedData">The protocol handler's ReceivedData.</param>
        /// <param name="receivedDataLength">The protocol handler's ReceivedDataLength.</param>
        void DataReceived(BaseSocket socket, object receivedData, int receivedDataLength);

        /// <summary>
        /// Receiving failed; no more data will be received on this connection.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="reason">The error text.</param>
        void ReceiveFailed(BaseSocket socket, string reason);

        /// <summary>
        /// Sending failed; nothing more will be sent on this connection.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="reason">The error text.</param>
        void SendFailed(BaseSocket socket, string reason);

        /// <summary>
        /// The other end closed the connection.
        /// </summary>
        /// <param name="socket">The socket.</param>
        void RemoteEndPointClosed(BaseSocket socket);
    }
}
