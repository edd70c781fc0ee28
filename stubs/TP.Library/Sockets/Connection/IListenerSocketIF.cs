// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.Sockets.Connection
{
    /// <summary>
    /// What a <see cref="ListenerSocket"/> reports to its owner. Calls come on I/O threads.
    /// </summary>
    public interface IListenerSocketIF
    {
        /// <summary>
        /// A connection has been accepted. It does not receive until its StartProcessing is
        /// called.
        /// </summary>
        /// <param name="listener">The listener.</param>
        /// <param name="socket">The accepted connection.</param>
        void NewConnection(ListenerSocket listener, ServerSocket socket);

        /// <summary>
        /// Accepting a connection failed.
        /// </summary>
        /// <param name="listener">The listener.</param>
        /// <param name="reason">The error text.</param>
        void AcceptFailed(ListenerSocket listener, string reason);
    }
}
