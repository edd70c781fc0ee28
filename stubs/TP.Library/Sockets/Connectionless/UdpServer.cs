// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Net;
using System.Net.Sockets;
using TP.Library.Lang;
using TP.Library.ProtocolHandlers;

namespace TP.Library.Sockets.Connectionless
{
    /// <summary>
    /// A UDP socket bound to a local port on all IPv4 addresses, with broadcast enabled. Each
    /// datagram received is one message; use a UdpProtocolHandler (or a subclass), which also
    /// chooses where each sent datagram goes. Open reports ConnectComplete to the CallerIF; after
    /// Close the socket can be opened again.
    /// </summary>
    public class UdpServer : BaseSocket, IDatagramSocket
    {
        private const string AlreadyOpen = "Already open";

        private readonly string name;
        private volatile IPEndPoint lastRemoteEndPoint;

        /// <summary>
        /// Initializes a new instance of the <see cref="UdpServer"/> class.
        /// </summary>
        /// <param name="name">A name for diagnostics.</param>
        public UdpServer(string name)
        {
            this.name = name ?? string.Empty;
        }

        /// <summary>
        /// Gets or sets the owner's callbacks, e.g. a ClientSocketAdapter.
        /// </summary>
        public IClientSocketIF CallerIF { get; set; }

        /// <summary>
        /// Gets the sender of the datagram received last.
        /// </summary>
        IPEndPoint IDatagramSocket.LastRemoteEndPoint
        {
            get
            {
                return this.lastRemoteEndPoint;
            }
        }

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
        /// Gets a value indicating whether a read of zero bytes means closed: never, for an empty
        /// datagram is a datagram.
        /// </summary>
        internal override bool ZeroLengthReceiveCloses
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Binds 0.0.0.0:<paramref name="port"/> with broadcast and address reuse enabled, starts
        /// receiving and reports ConnectComplete. The state becomes Connected.
        /// </summary>
        /// <param name="port">The local UDP port.</param>
        /// <exception cref="LangException">The socket is already open.</exception>
        /// <exception cref="SocketException">The port cannot be bound.</exception>
        public void Open(int port)
        {
            if (this.State != ConnectionState.Disconnected)
            {
                throw new LangException(AlreadyOpen);
            }

            System.Net.Sockets.Socket systemSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                systemSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                systemSocket.EnableBroadcast = true;
                systemSocket.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            catch
            {
                systemSocket.Close();
                throw;
            }

            this.lastRemoteEndPoint = null;
            this.ResetTransmit();

            SocketContext connection = this.NewContext(systemSocket, ConnectionState.Connected);
            this.Notify(connection, this.CallerIF, callback => callback.ConnectComplete(this));
            this.StartReceiving(connection);
        }

        /// <summary>
        /// Starts sending a datagram to a destination.
        /// </summary>
        IAsyncResult IDatagramSocket.BeginSendTo(byte[] buffer, int offset, int size, IPEndPoint destination, AsyncCallback callback, object state)
        {
            return SystemSocketOf(this.ContextFor(state)).BeginSendTo(buffer, offset, size, SocketFlags.None, destination, callback, state);
        }

        /// <summary>
        /// Starts sending a datagram back to the sender of the datagram received last.
        /// </summary>
        internal override IAsyncResult BeginSendCore(SocketContext connection, byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            IPEndPoint destination = this.lastRemoteEndPoint;
            if (destination == null)
            {
                throw new InvalidOperationException("UdpServer '" + this.name + "' has no destination for the datagram");
            }

            return SystemSocketOf(connection).BeginSendTo(buffer, offset, size, SocketFlags.None, destination, callback, state);
        }

        /// <summary>
        /// Ends a datagram send.
        /// </summary>
        internal override int EndSendCore(SocketContext connection, IAsyncResult result)
        {
            return SystemSocketOf(connection).EndSendTo(result);
        }

        /// <summary>
        /// Starts receiving one datagram from any sender.
        /// </summary>
        internal override IAsyncResult BeginReceiveCore(SocketContext connection, byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            System.Net.EndPoint anySender = new IPEndPoint(IPAddress.Any, 0);
            return SystemSocketOf(connection).BeginReceiveFrom(buffer, offset, size, SocketFlags.None, ref anySender, callback, state);
        }

        /// <summary>
        /// Ends receiving a datagram and records its sender.
        /// </summary>
        internal override int EndReceiveCore(SocketContext connection, IAsyncResult result)
        {
            System.Net.EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            int length = SystemSocketOf(connection).EndReceiveFrom(result, ref sender);
            this.lastRemoteEndPoint = sender as IPEndPoint;
            return length;
        }

        /// <summary>
        /// A connection-reset error (an ICMP reply to an earlier send, on Windows) only needs the
        /// receive to be started again.
        /// </summary>
        internal override bool IsTransientReceiveError(Exception error)
        {
            SocketException socketError = error as SocketException;
            return socketError != null && socketError.SocketErrorCode == SocketError.ConnectionReset;
        }
    }
}
