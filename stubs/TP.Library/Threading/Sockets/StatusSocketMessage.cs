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
        /// What happened to a socket. Several names stand for the same event.
        /// </summary>
        public enum SocketStatusType
        {
            /// <summary>
            /// The connection is made, or the datagram socket is open.
            /// </summary>
            Connected = 0,

            /// <summary>
            /// Same as <see cref="Connected"/>.
            /// </summary>
            Connect = Connected,

            /// <summary>
            /// The host name could not be resolved.
            /// </summary>
            AddressResolutionFailed = 1,

            /// <summary>
            /// Same as <see cref="AddressResolutionFailed"/>.
            /// </summary>
            AddressResolutionFailure = AddressResolutionFailed,

            /// <summary>
            /// Same as <see cref="AddressResolutionFailed"/>.
            /// </summary>
            ConnectFailedResolution = AddressResolutionFailed,

            /// <summary>
            /// Same as <see cref="AddressResolutionFailed"/>.
            /// </summary>
            ConnectAddressResolutionFailure = AddressResolutionFailed,

            /// <summary>
            /// The connection could not be made.
            /// </summary>
            ConnectFailed = 2,

            /// <summary>
            /// Same as <see cref="ConnectFailed"/>.
            /// </summary>
            FailedToConnect = ConnectFailed,

            /// <summary>
            /// Same as <see cref="ConnectFailed"/>.
            /// </summary>
            ConnectFailure = ConnectFailed,

            /// <summary>
            /// Same as <see cref="ConnectFailed"/>.
            /// </summary>
            ExceptionSocket = ConnectFailed,

            /// <summary>
            /// Receiving failed.
            /// </summary>
            ReceiveFailed = 3,

            /// <summary>
            /// Same as <see cref="ReceiveFailed"/>.
            /// </summary>
            FailedToReceive = ReceiveFailed,

            /// <summary>
            /// Same as <see cref="ReceiveFailed"/>.
            /// </summary>
            FailedReceive = ReceiveFailed,

            /// <summary>
            /// Same as <see cref="ReceiveFailed"/>.
            /// </summary>
            ReceiveFailure = ReceiveFailed,

            /// <summary>
            /// Sending failed.
            /// </summary>
            SendFailed = 4,

            /// <summary>
            /// Same as <see cref="SendFailed"/>.
            /// </summary>
            FailedToSend = SendFailed,

            /// <summary>
            /// Same as <see cref="SendFailed"/>.
            /// </summary>
            FailedSend = SendFailed,

            /// <summary>
            /// Same as <see cref="SendFailed"/>.
            /// </summary>
            SendFailure = SendFailed,

            /// <summary>
            /// The other end closed the connection.
            /// </summary>
            RemoteEndPointClosed = 5,

            /// <summary>
            /// Same as <see cref="RemoteEndPointClosed"/>.
            /// </summary>
            RemoteEndPointClose = RemoteEndPointClosed,

            /// <summary>
            /// Same as <see cref="RemoteEndPointClosed"/>.
            /// </summary>
            RemoteClose = RemoteEndPointClosed,

            /// <summary>
            /// Same as <see cref="RemoteEndPointClosed"/>.
            /// </summary>
            RemoteClosed = RemoteEndPointClosed,

            /// <summary>
            /// Same as <see cref="RemoteEndPointClosed"/>.
            /// </summary>
            RemoteEndClosed = RemoteEndPointClosed,

            /// <summary>
            /// Same as <see cref="RemoteEndPointClosed"/>.
            /// </summary>
            SocketClosed = RemoteEndPointClosed,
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
