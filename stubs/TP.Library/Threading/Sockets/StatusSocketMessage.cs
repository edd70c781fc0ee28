// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using TP.Library.Sockets;

namespace TP.Library.Threading.Sockets
{
    /// <summary>
    /// A change in a socket's connection: connected, or one of the failures. The owner calls
    /// <see cref="UpdateSocketState"/> on its own thread to apply it to the socket's State.
    /// </summary>
    public class StatusSocketMessage : SocketMessage
    {
        private readonly int generation;

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusSocketMessage"/> class. It belongs to
        /// the socket's current connection.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="type">What happened.</param>
        /// <param name="reason">The error text, or empty.</param>
        public StatusSocketMessage(BaseSocket socket, SocketStatusType type, string reason)
        {
            this.Socket = socket;
            this.Type = type;
            this.Reason = reason ?? string.Empty;
            this.generation = socket == null ? 0 : socket.Generation;
        }

        /// <summary>
        /// What happened to a socket.
        /// </summary>
        public enum SocketStatusType
        {
            /// <summary>
            /// The connection is made, or the datagram socket is open.
            /// </summary>
            Connected = 0,

            /// <summary>
            /// The host name could not be resolved.
            /// </summary>
            AddressResolutionFailed = 1,

            /// <summary>
            /// The connection could not be made.
            /// </summary>
            ConnectFailed = 2,

            /// <summary>
            /// Receiving failed.
            /// </summary>
            ReceiveFailed = 3,

            /// <summary>
            /// Sending failed.
            /// </summary>
            SendFailed = 4,

            /// <summary>
            /// The other end closed the connection.
            /// </summary>
            RemoteEndPointClosed = 5,
        }

        /// <summary>
        /// Gets the socket.
        /// </summary>
        public BaseSocket Socket { get; private set; }

        /// <summary>
        /// Gets what happened.
        /// </summary>
        public SocketStatusType Type { get; private set; }

        /// <summary>
        /// Gets the error text, or empty.
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// Applies the status to the socket: Connected leaves it Connected and receiving; every
        /// failure closes the connection, leaving it Disconnected and ready to connect or open
        /// again. A message of an earlier connection, or one that arrives after the owner closed
        /// the socket, changes nothing. Applying it twice changes nothing more.
        /// </summary>
        public void UpdateSocketState()
        {
            if (this.Socket != null)
            {
                this.Socket.ApplyStatus(this.generation, this.Type == SocketStatusType.Connected);
            }
        }
    }
}
