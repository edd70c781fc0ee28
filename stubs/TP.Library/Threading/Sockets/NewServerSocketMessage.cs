// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using TP.Library.Sockets.Connection;

namespace TP.Library.Threading.Sockets
{
    /// <summary>
    /// A connection accepted by a listener. It receives nothing until its StartProcessing is
    /// called.
    /// </summary>
    public class NewServerSocketMessage : SocketMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NewServerSocketMessage"/> class.
        /// </summary>
        /// <param name="serverSocket">The accepted connection.</param>
        public NewServerSocketMessage(ServerSocket serverSocket)
        {
            this.ServerSocket = serverSocket;
        }

        /// <summary>
        /// Gets the accepted connection.
        /// </summary>
        public ServerSocket ServerSocket { get; private set; }
    }
}
