// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System.Net;

namespace TP.Library.Sockets.Connectionless
{
    /// <summary>
    /// Carries a datagram's destination through a protocol handler's socket-state argument,
    /// together with the socket's own state.
    /// </summary>
    public class ConnectionLessInfo
    {
        /// <summary>
        /// Gets or sets where the datagram goes.
        /// </summary>
        public IPEndPoint EndPoint { get; set; }

        /// <summary>
        /// Gets or sets the socket's own state, handed back to its callback.
        /// </summary>
        public object SocketState { get; set; }
    }
}
