// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TP.Library.Sockets.Connection
{
    /// <summary>
    /// Listens for TCP connections on all IPv4 addresses and hands each accepted one to the
    /// CallerIF as a <see cref="ServerSocket"/>.
    /// </summary>
    public class ListenerSocket
    {
        /// <summary>
        /// Pause before accepting again after an accept error, in milliseconds.
        /// </summary>
        private const int AcceptRetryDelay = 100;

        private readonly object sync = new object();
        private System.Net.Sockets.Socket listenerV4;

        /// <summary>
        /// Initializes a new instance of the <see cref="ListenerSocket"/> class with a backlog of
        /// 5.
        /// </summary>
        public ListenerSocket()
        {
            this.Backlog = 5;
        }

        /// <summary>
        /// Gets or sets the TCP port to listen on.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets how many pending connections the operating system may queue.
        /// </summary>
        public int Backlog { get; set; }

        /// <summary>
        /// Gets or sets the owner's callbacks, e.g. a ListenerSocketAdapter.
        /// </summary>
        public IListenerSocketIF CallerIF { get; set; }

        /// <summary>
        /// Gets a value indicating whether the listener is listening on IPv4.
        /// </summary>
        public bool ListeningV4
        {
            get
            {
                lock (this.sync)
                {
                    return this.listenerV4 != null;
                }
            }
        }

        /// <summary>
        /// Binds 0.0.0.0:<see cref="Port"/>, listens and starts accepting. Does nothing when
        /// already listening.
        /// </summary>
        /// <exception cref="SocketException">The port cannot be bound or listened on.</exception>
        public void StartListeningV4()
        {
            System.Net.Sockets.Socket listener;

            lock (this.sync)
            {
                if (this.listenerV4 != null)
                {
                    return;
                }

                listener = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    ListenerAddressReuse.Enable(listener);
                    listener.Bind(new IPEndPoint(IPAddress.Any, this.Port));
                    listener.Listen(this.Backlog);
                }
                catch
                {
                    listener.Close();
                    throw;
                }

                this.listenerV4 = listener;
            }

            this.BeginAccept(listener);
        }

        /// <summary>
        /// Stops accepting and closes the listening socket. Connections already accepted stay
        /// open.
        /// </summary>
        public void StopListeningV4()
        {
            System.Net.Sockets.Socket listener;

            lock (this.sync)
            {
                listener = this.listenerV4;
                this.listenerV4 = null;
            }

            if (listener != null)
            {
                try
                {
                    listener.Close();
                }
                catch (Exception)
                {
                    // Already closed
                }
            }
        }

        private bool IsCurrent(System.Net.Sockets.Socket listener)
        {
            lock (this.sync)
            {
                return this.listenerV4 == listener;
            }
        }

        private void BeginAccept(System.Net.Sockets.Socket listener)
        {
            try
            {
                listener.BeginAccept(result => this.AcceptCompleted(listener, result), null);
            }
            catch (Exception error)
            {
                this.AcceptError(listener, error);
            }
        }

        private void AcceptCompleted(System.Net.Sockets.Socket listener, IAsyncResult result)
        {
            System.Net.Sockets.Socket accepted;

            try
            {
                accepted = listener.EndAccept(result);
            }
            catch (Exception error)
            {
                this.AcceptError(listener, error);
                return;
            }

            IListenerSocketIF callback = this.CallerIF;
            if (!this.IsCurrent(listener) || callback == null)
            {
                accepted.Close();
                return;
            }

            try
            {
                callback.NewConnection(this, new ServerSocket(accepted));
            }
            catch (Exception error)
            {
                Trace.WriteLine("Listener callback failed : " + error.Message);
            }

            this.BeginAccept(listener);
        }

        private void AcceptError(System.Net.Sockets.Socket listener, Exception error)
        {
            // An accept aborted by StopListeningV4 is not an error.
            if (!this.IsCurrent(listener))
            {
                return;
            }

            IListenerSocketIF callback = this.CallerIF;
            if (callback != null)
            {
                try
                {
                    callback.AcceptFailed(this, error.Message);
                }
                catch (Exception callbackError)
                {
                    Trace.WriteLine("Listener callback failed : " + callbackError.Message);
                }
            }

            // A socket error may pass (e.g. a connection reset before it was accepted), so
            // accepting goes on after a short pause; anything else ends the accept loop.
            if (error is SocketException)
            {
                System.Threading.Thread.Sleep(AcceptRetryDelay);
                if (this.IsCurrent(listener))
                {
                    this.BeginAccept(listener);
                }
            }
        }
    }
}
