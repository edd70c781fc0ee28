// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.Threading.Sockets
{
    /// <summary>
    /// A listener failed to accept a connection.
    /// </summary>
    public class AcceptFailedMessage : SocketMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AcceptFailedMessage"/> class.
        /// </summary>
        /// <param name="reason">The error text.</param>
        public AcceptFailedMessage(string reason)
        {
            this.Reason = reason ?? string.Empty;
        }

        /// <summary>
        /// Gets the error text.
        /// </summary>
        public string Reason { get; private set; }
    }
}
