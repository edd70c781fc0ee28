// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.Sockets.Connection
{
    /// <summary>
    /// A TCP connection accepted by a <see cref="ListenerSocket"/>. It is Connected from the
    /// start; set UserData, DataProtocolHandler and CallerIF, then call
    /// <see cref="StartProcessing"/> to start receiving.
    /// </summary>
    public class ServerSocket : BaseSocket
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerSocket"/> class for an accepted
        /// connection.
        /// </summary>
        /// <param name="acceptedSocket">The accepted operating-system socket.</param>
        internal ServerSocket(System.Net.Sockets.Socket acceptedSocket)
        {
            this.Socket = acceptedSocket;
            this.NewContext(acceptedSocket, ConnectionState.Connected);
        }

        /// <summary>
        /// Gets the accepted operating-system socket, e.g. for its RemoteEndPoint.
        /// </summary>
        public System.Net.Sockets.Socket Socket { get; private set; }

        /// <summary>
        /// Gets or sets the owner's callbacks, e.g. a ServerSocketAdapter.
        /// </summary>
        public ISocketDataCallbackIF CallerIF { get; set; }

        /// <summary>
        /// Gets the owner's callbacks for data and failures.
        /// </summary>
        internal override ISocketDataCallbackIF DataCallback
        {
            get
            {
                return this.CallerIF;
            }
        }

        /// <summary>
        /// Starts receiving. Call it last, once the handler and CallerIF are set. Further calls
        /// do nothing.
        /// </summary>
        public void StartProcessing()
        {
            SocketContext connection = this.ContextFor(null);
            if (connection.ShuttingDown || connection.Receiving)
            {
                return;
            }

            this.ResetTransmit();
            this.StartReceiving(connection);
        }
    }
}
