// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.Sockets
{
    /// <summary>
    /// What a socket that opens its own connection reports to its owner, in addition to data and
    /// failures.
    /// </summary>
    public interface IClientSocketIF : ISocketDataCallbackIF
    {
        /// <summary>
        /// The connection is made (or the datagram socket is open) and receiving has started.
        /// </summary>
        /// <param name="socket">The socket.</param>
        void ConnectComplete(BaseSocket socket);

        /// <summary>
        /// The connection could not be made.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="reason">The error text.</param>
        void ConnectFailed(BaseSocket socket, string reason);

        /// <summary>
        /// The host name could not be resolved to an address.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="reason">The error text.</param>
        void AddressResolutionFailed(BaseSocket socket, string reason);
    }
}
