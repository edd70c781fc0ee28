// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Net;
using System.Net.Sockets;
using TP.Library.Lang;

namespace TP.Library.Sockets.Connection
{
    /// <summary>
    /// A TCP connection that this side opens. Connect returns at once; the result reaches the
    /// CallerIF as ConnectComplete, ConnectFailed or AddressResolutionFailed. On success the state
    /// becomes Connected and receiving starts; after a failure the state stays Connecting until
    /// the owner applies the status message (or closes), which leaves it Disconnected.
    /// </summary>
    public class TcpClientSocket : BaseSocket
    {
        private const string AlreadyConnected = "Already connected";

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpClientSocket"/> class.
        /// </summary>
        public TcpClientSocket()
        {
        }

        /// <summary>
        /// Gets or sets the owner's callbacks, e.g. a ClientSocketAdapter.
        /// </summary>
        public IClientSocketIF CallerIF { get; set; }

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
        /// Starts connecting to a host, resolving its name first when it is not an address.
        /// </summary>
        /// <param name="host">A host name or IP address.</param>
        /// <param name="port">The TCP port.</param>
        /// <exception cref="LangException">The socket is not disconnected.</exception>
        public void Connect(string host, int port)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentNullException("host");
            }

            if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
            {
                throw new ArgumentOutOfRangeException("port");
            }

            SocketContext connection = this.BeginConnecting();

            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                this.StartConnect(connection, new IPEndPoint(address, port));
                return;
            }

            try
            {
                Dns.BeginGetHostAddresses(host, result => this.ResolveCompleted(connection, host, port, result), null);
            }
            catch (Exception error)
            {
                this.Notify(connection, this.CallerIF, callback => callback.AddressResolutionFailed(this, error.Message));
            }
        }

        /// <summary>
        /// Starts connecting to an end point.
        /// </summary>
        /// <param name="endPoint">The address and port.</param>
        /// <exception cref="LangException">The socket is not disconnected.</exception>
        public void Connect(IPEndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException("endPoint");
            }

            SocketContext connection = this.BeginConnecting();
            this.StartConnect(connection, endPoint);
        }

        /// <summary>
        /// Closes any connection and leaves the socket ready to connect again
        /// (<see cref="BaseSocket.ConnectionState.Disconnected"/>).
        /// </summary>
        public void Disconnect()
        {
            this.Close();
        }

        private SocketContext BeginConnecting()
        {
            if (this.State != ConnectionState.Disconnected)
            {
                throw new LangException(AlreadyConnected);
            }

            return this.NewContext(null, ConnectionState.Connecting);
        }

        private void ResolveCompleted(SocketContext connection, string host, int port, IAsyncResult result)
        {
            IPAddress[] addresses;

            try
            {
                addresses = Dns.EndGetHostAddresses(result);
            }
            catch (Exception error)
            {
                this.Notify(connection, this.CallerIF, callback => callback.AddressResolutionFailed(this, error.Message));
                return;
            }

            IPAddress chosen = null;
            foreach (IPAddress address in addresses)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    chosen = address;
                    break;
                }
            }

            if (chosen == null && addresses.Length > 0)
            {
                chosen = addresses[0];
            }

            if (chosen == null)
            {
                this.Notify(connection, this.CallerIF, callback => callback.AddressResolutionFailed(this, "No address found for " + host));
                return;
            }

            this.StartConnect(connection, new IPEndPoint(chosen, port));
        }

        private void StartConnect(SocketContext connection, IPEndPoint endPoint)
        {
            System.Net.Sockets.Socket systemSocket = null;

            try
            {
                systemSocket = new System.Net.Sockets.Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                systemSocket.NoDelay = true;

                if (!this.AttachSystemSocket(connection, systemSocket))
                {
                    systemSocket.Close();
                    return;
                }

                systemSocket.BeginConnect(endPoint, result => this.ConnectCompleted(connection, result), null);
            }
            catch (Exception error)
            {
                if (systemSocket != null)
                {
                    systemSocket.Close();
                }

                this.Notify(connection, this.CallerIF, callback => callback.ConnectFailed(this, error.Message));
            }
        }

        private void ConnectCompleted(SocketContext connection, IAsyncResult result)
        {
            try
            {
                SystemSocketOf(connection).EndConnect(result);
            }
            catch (Exception error)
            {
                CloseSystemSocket(connection);
                this.Notify(connection, this.CallerIF, callback => callback.ConnectFailed(this, error.Message));
                return;
            }

            if (connection.ShuttingDown)
            {
                CloseSystemSocket(connection);
                return;
            }

            // The send queue and handler flags are reset before the state says Connected, so no
            // send can start on the old flags.
            this.ResetTransmit();

            if (this.MarkConnected(connection))
            {
                this.Notify(connection, this.CallerIF, callback => callback.ConnectComplete(this));
                this.StartReceiving(connection);
            }
        }
    }
}
