// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using TP.Library.Sockets;

namespace TP.Library.Threading.Sockets
{
    /// <summary>
    /// A whole message received on a socket.
    /// </summary>
    public class DataReceivedSocketMessage : SocketMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataReceivedSocketMessage"/> class.
        /// </summary>
        /// <param name="socket">The socket that received.</param>
        /// <param name="receivedData">The protocol handler's ReceivedData.</param>
        /// <param name="receivedDataLength">The protocol handler's ReceivedDataLength.</param>
        public DataReceivedSocketMessage(BaseSocket socket, object receivedData, int receivedDataLength)
        {
            this.Socket = socket;
            this.ReceivedData = receivedData;
            this.ReceivedDataLength = receivedDataLength;
        }

        /// <summary>
        /// Gets the socket that received.
        /// </summary>
        public BaseSocket Socket { get; private set; }

        /// <summary>
        /// Gets the received message as the protocol handler delivered it.
        /// </summary>
        public object ReceivedData { get; private set; }

        /// <summary>
        /// Gets the received message's length in bytes.
        /// </summary>
        public int ReceivedDataLength { get; private set; }
    }
}
