// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.Sockets
{
    /// <summary>
    /// One connection of a <see cref="BaseSocket"/>: the operating-system socket and whether the
    /// connection has been closed. It is the state object of every asynchronous call, so late
    /// completions of a closed connection can be recognised and dropped.
    /// </summary>
    internal sealed class SocketContext
    {
        /// <summary>
        /// Set once the connection has been closed; nothing is reported for it afterwards.
        /// </summary>
        internal volatile bool ShuttingDown;

        /// <summary>
        /// Set once the receive loop has been started.
        /// </summary>
        internal bool Receiving;

        /// <summary>
        /// Initializes a new instance of the <see cref="SocketContext"/> class.
        /// </summary>
        /// <param name="owner">The socket object.</param>
        /// <param name="generation">The number of this connection of the owner.</param>
        internal SocketContext(BaseSocket owner, int generation)
        {
            this.Owner = owner;
            this.Generation = generation;
        }

        /// <summary>
        /// Gets the socket object this connection belongs to.
        /// </summary>
        internal BaseSocket Owner { get; private set; }

        /// <summary>
        /// Gets the number of this connection of the owner.
        /// </summary>
        internal int Generation { get; private set; }

        /// <summary>
        /// Gets or sets the operating-system socket; null until one exists.
        /// </summary>
        internal System.Net.Sockets.Socket Socket { get; set; }
    }
}
