// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using TP.Library.ProtocolHandlers;

namespace TP.Library.Sockets
{
    /// <summary>
    /// The common engine of the client, server and datagram sockets. Objects given to
    /// <see cref="Send"/> are queued and handed one at a time to the
    /// <see cref="DataProtocolHandler"/>, which turns them into bytes. Received bytes go to the
    /// handler until it reports a whole message, which is passed to the socket's CallerIF.
    /// Public methods are meant to be called from the owner's thread; the CallerIF is called on
    /// I/O threads, never for a connection after <see cref="Close"/>. A closed socket object can
    /// be connected or opened again.
    /// </summary>
    public abstract class BaseSocket : IProtocolHandlerSend, IProtocolHandlerReceive
    {
        private static readonly AsyncCallback SendCallback = OnSendCallback;
        private static readonly AsyncCallback ReceiveCallback = OnReceiveCallback;

        private readonly object stateLock = new object();
        private readonly object sendLock = new object();
        private readonly Queue<object> writeQueue = new Queue<object>();
        private volatile ConnectionState state = ConnectionState.Disconnected;
        private SocketContext context;
        private int generation;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseSocket"/> class.
        /// </summary>
        internal BaseSocket()
        {
        }

        /// <summary>
        /// The state of a socket.
        /// </summary>
        public enum ConnectionState
        {
            /// <summary>
            /// Not connected or open; Connect or Open may be called. The initial state.
            /// </summary>
            Disconnected = 0,

            /// <summary>
            /// A connect has been started and its result not yet applied.
            /// </summary>
            Connecting = 1,

            /// <summary>
            /// Connected (or open, for a datagram socket); data can be sent.
            /// </summary>
            Connected = 2,
        }

        /// <summary>
        /// Gets the state of the socket.
        /// </summary>
        public ConnectionState State
        {
            get
            {
                return this.state;
            }
        }

        /// <summary>
        /// Gets or sets any object the owner wants to keep with the socket.
        /// </summary>
        public object UserData { get; set; }

        /// <summary>
        /// Gets or sets the handler that frames sent and received messages. Set it before
        /// connecting; each socket needs its own instance.
        /// </summary>
        public DataProtocolHandler DataProtocolHandler { get; set; }

        /// <summary>
        /// Gets the number of the current connection, which tells status messages of an earlier
        /// connection apart.
        /// </summary>
        internal int Generation
        {
            get
            {
                lock (this.stateLock)
                {
                    return this.generation;
                }
            }
        }

        /// <summary>
        /// Gets the owner's callbacks for data and failures.
        /// </summary>
        internal abstract ISocketDataCallbackIF DataCallback { get; }

        /// <summary>
        /// Gets a value indicating whether a read of zero bytes means the other end has closed.
        /// </summary>
        internal virtual bool ZeroLengthReceiveCloses
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Queues an object for sending. It is ignored when the socket is not connected, when
        /// there is no handler or after a send has failed. It never throws: a failure is reported
        /// to the CallerIF as a send failure.
        /// </summary>
        /// <param name="data">The object to send; null is ignored.</param>
        public void Send(object data)
        {
            SocketContext current = this.context;
            DataProtocolHandler handler = this.DataProtocolHandler;

            if (data == null || current == null || current.ShuttingDown || handler == null ||
                this.state != ConnectionState.Connected || handler.TransmitError)
            {
                return;
            }

            Exception error = null;

            lock (this.sendLock)
            {
                this.writeQueue.Enqueue(data);

                if (!handler.SendInProgress)
                {
                    try
                    {
                        this.SendQueued(current, handler);
                    }
                    catch (Exception sendError)
                    {
                        error = sendError;
                    }
                }
            }

            if (error != null)
            {
                this.Notify(current, this.DataCallback, callback => callback.SendFailed(this, error.Message));
            }
        }

        /// <summary>
        /// Closes the connection, drops unsent objects and sets the state to
        /// <see cref="ConnectionState.Disconnected"/> at once. Nothing more is reported for the
        /// connection. Calling it again does nothing more.
        /// </summary>
        public void Close()
        {
            SocketContext closing;

            lock (this.stateLock)
            {
                closing = this.context;
                if (closing != null)
                {
                    closing.ShuttingDown = true;
                }

                this.state = ConnectionState.Disconnected;
            }

            if (closing != null)
            {
                CloseSystemSocket(closing);
            }

            lock (this.sendLock)
            {
                this.writeQueue.Clear();
            }
        }

        /// <summary>
        /// Starts sending bytes on the current connection; called by the protocol handler.
        /// </summary>
        /// <param name="buffer">The bytes to send.</param>
        /// <param name="offset">The first byte to send.</param>
        /// <param name="size">How many bytes to send.</param>
        /// <param name="callback">Called when the send completes.</param>
        /// <param name="state">Passed back in the result's AsyncState.</param>
        /// <returns>The pending operation.</returns>
        IAsyncResult IProtocolHandlerSend.BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return this.BeginSendCore(this.ContextFor(state), buffer, offset, size, callback, state);
        }

        /// <summary>
        /// Starts receiving bytes on the current connection; called by the protocol handler.
        /// </summary>
        /// <param name="buffer">The buffer to fill.</param>
        /// <param name="offset">Where to put the first byte received.</param>
        /// <param name="size">The most bytes to receive.</param>
        /// <param name="callback">Called when bytes have arrived.</param>
        /// <param name="state">Passed back in the result's AsyncState.</param>
        /// <returns>The pending operation.</returns>
        IAsyncResult IProtocolHandlerReceive.BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return this.BeginReceiveCore(this.ContextFor(state), buffer, offset, size, callback, state);
        }

        /// <summary>
        /// Starts a new connection: marks any earlier one closed, counts the new one and sets the
        /// state.
        /// </summary>
        /// <param name="systemSocket">The operating-system socket, if it exists yet.</param>
        /// <param name="newState">The state to take.</param>
        /// <returns>The new connection.</returns>
        internal SocketContext NewContext(System.Net.Sockets.Socket systemSocket, ConnectionState newState)
        {
            SocketContext previous;
            SocketContext created;

            lock (this.stateLock)
            {
                previous = this.context;
                if (previous != null)
                {
                    previous.ShuttingDown = true;
                }

                this.generation++;
                created = new SocketContext(this, this.generation) { Socket = systemSocket };
                this.context = created;
                this.state = newState;
            }

            if (previous != null)
            {
                CloseSystemSocket(previous);
            }

            return created;
        }

        /// <summary>
        /// Attaches the operating-system socket to a connection that is still wanted.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="systemSocket">The socket.</param>
        /// <returns>False when the connection was closed meanwhile; the caller then closes the
        /// socket.</returns>
        internal bool AttachSystemSocket(SocketContext connection, System.Net.Sockets.Socket systemSocket)
        {
            lock (this.stateLock)
            {
                if (connection.ShuttingDown)
                {
                    return false;
                }

                connection.Socket = systemSocket;
                return true;
            }
        }

        /// <summary>
        /// Marks a connection as connected unless it was closed meanwhile.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <returns>True when the state is now Connected.</returns>
        internal bool MarkConnected(SocketContext connection)
        {
            lock (this.stateLock)
            {
                if (connection.ShuttingDown || connection != this.context)
                {
                    return false;
                }

                this.state = ConnectionState.Connected;
                return true;
            }
        }

        /// <summary>
        /// Drops queued objects and clears the handler's send flags, ready for a new connection.
        /// </summary>
        internal void ResetTransmit()
        {
            lock (this.sendLock)
            {
                this.writeQueue.Clear();

                DataProtocolHandler handler = this.DataProtocolHandler;
                if (handler != null)
                {
                    handler.ResetTransmit();
                }
            }
        }

        /// <summary>
        /// Starts the receive loop of a connection, once.
        /// </summary>
        /// <param name="connection">The connection.</param>
        internal void StartReceiving(SocketContext connection)
        {
            lock (this.stateLock)
            {
                if (connection.ShuttingDown || connection.Receiving)
                {
                    return;
                }

                connection.Receiving = true;
            }

            DataProtocolHandler handler = this.DataProtocolHandler;
            if (handler == null)
            {
                Trace.WriteLine("Socket has no DataProtocolHandler; nothing is received");
                return;
            }

            try
            {
                handler.StartReceive(this, ReceiveCallback, connection);
            }
            catch (Exception error)
            {
                this.Notify(connection, this.DataCallback, callback => callback.ReceiveFailed(this, error.Message));
            }
        }

        /// <summary>
        /// Applies a status message to the socket, unless it belongs to an earlier connection or
        /// the connection has been closed since. A connected status makes sure the socket is
        /// connected and receiving; any other status closes the connection.
        /// </summary>
        /// <param name="messageGeneration">The connection number the message was made for.</param>
        /// <param name="connected">True for a connected status.</param>
        internal void ApplyStatus(int messageGeneration, bool connected)
        {
            SocketContext current;

            lock (this.stateLock)
            {
                current = this.context;
                if (current == null || current.Generation != messageGeneration || current.ShuttingDown)
                {
                    return;
                }

                if (connected)
                {
                    this.state = ConnectionState.Connected;
                }
            }

            if (connected)
            {
                this.StartReceiving(current);
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Calls the owner back unless the connection has been closed. The call is made under the
        /// state lock, so nothing is reported once <see cref="Close"/> has returned. Exceptions
        /// from the owner are traced.
        /// </summary>
        /// <typeparam name="T">The callback interface.</typeparam>
        /// <param name="connection">The connection the event belongs to.</param>
        /// <param name="target">The owner's callbacks; nothing happens when null.</param>
        /// <param name="action">The call to make.</param>
        internal void Notify<T>(SocketContext connection, T target, Action<T> action) where T : class
        {
            if (target == null)
            {
                return;
            }

            lock (this.stateLock)
            {
                if (connection.ShuttingDown)
                {
                    return;
                }

                try
                {
                    action(target);
                }
                catch (Exception error)
                {
                    Trace.WriteLine("Socket callback failed : " + error.Message);
                }
            }
        }

        /// <summary>
        /// Starts a send on the operating-system socket.
        /// </summary>
        internal virtual IAsyncResult BeginSendCore(SocketContext connection, byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return SystemSocketOf(connection).BeginSend(buffer, offset, size, SocketFlags.None, callback, state);
        }

        /// <summary>
        /// Ends a send on the operating-system socket.
        /// </summary>
        internal virtual int EndSendCore(SocketContext connection, IAsyncResult result)
        {
            return SystemSocketOf(connection).EndSend(result);
        }

        /// <summary>
        /// Starts a receive on the operating-system socket.
        /// </summary>
        internal virtual IAsyncResult BeginReceiveCore(SocketContext connection, byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return SystemSocketOf(connection).BeginReceive(buffer, offset, size, SocketFlags.None, callback, state);
        }

        /// <summary>
        /// Ends a receive on the operating-system socket.
        /// </summary>
        internal virtual int EndReceiveCore(SocketContext connection, IAsyncResult result)
        {
            return SystemSocketOf(connection).EndReceive(result);
        }

        /// <summary>
        /// Tells whether a receive error only needs the receive to be started again.
        /// </summary>
        internal virtual bool IsTransientReceiveError(Exception error)
        {
            return false;
        }

        /// <summary>
        /// Closes a connection's operating-system socket, ignoring errors.
        /// </summary>
        /// <param name="connection">The connection.</param>
        internal static void CloseSystemSocket(SocketContext connection)
        {
            System.Net.Sockets.Socket systemSocket = connection.Socket;
            if (systemSocket != null)
            {
                try
                {
                    systemSocket.Close();
                }
                catch (Exception)
                {
                    // Already closed
                }
            }
        }

        /// <summary>
        /// Gets a connection's operating-system socket.
        /// </summary>
        internal static System.Net.Sockets.Socket SystemSocketOf(SocketContext connection)
        {
            System.Net.Sockets.Socket systemSocket = connection.Socket;
            if (systemSocket == null)
            {
                throw new InvalidOperationException("The socket is not connected");
            }

            return systemSocket;
        }

        /// <summary>
        /// Finds the connection an operation belongs to from its state object.
        /// </summary>
        internal SocketContext ContextFor(object state)
        {
            SocketContext connection = state as SocketContext ?? this.context;
            if (connection == null)
            {
                throw new InvalidOperationException("The socket is not connected");
            }

            return connection;
        }

        private static void OnSendCallback(IAsyncResult result)
        {
            SocketContext connection = result.AsyncState as SocketContext;
            if (connection != null && !connection.ShuttingDown)
            {
                connection.Owner.SendCompleted(connection, result);
            }
        }

        private static void OnReceiveCallback(IAsyncResult result)
        {
            SocketContext connection = result.AsyncState as SocketContext;
            if (connection != null && !connection.ShuttingDown)
            {
                connection.Owner.ReceiveCompleted(connection, result);
            }
        }

        /// <summary>
        /// Hands queued objects to the handler until one is being sent or the queue is empty.
        /// The caller holds the send lock.
        /// </summary>
        private void SendQueued(SocketContext connection, DataProtocolHandler handler)
        {
            while (!handler.SendInProgress && !connection.ShuttingDown && this.writeQueue.Count > 0)
            {
                object next = this.writeQueue.Dequeue();
                handler.Send(next, this, SendCallback, connection);
            }
        }

        private void SendCompleted(SocketContext connection, IAsyncResult result)
        {
            Exception error = null;

            lock (this.sendLock)
            {
                try
                {
                    this.EndSendCore(connection, result);

                    DataProtocolHandler handler = this.DataProtocolHandler;
                    if (handler != null)
                    {
                        handler.SendComplete(this, SendCallback, connection);
                        this.SendQueued(connection, handler);
                    }
                }
                catch (Exception sendError)
                {
                    error = sendError;
                }
            }

            if (error != null)
            {
                this.Notify(connection, this.DataCallback, callback => callback.SendFailed(this, error.Message));
            }
        }

        private void ReceiveCompleted(SocketContext connection, IAsyncResult result)
        {
            DataProtocolHandler handler = this.DataProtocolHandler;

            try
            {
                int bytesReceived = this.EndReceiveCore(connection, result);

                if (bytesReceived == 0 && this.ZeroLengthReceiveCloses)
                {
                    this.Notify(connection, this.DataCallback, callback => callback.RemoteEndPointClosed(this));
                    return;
                }

                if (handler.ReceiveComplete(bytesReceived, this, ReceiveCallback, connection))
                {
                    object receivedData = handler.ReceivedData;
                    int receivedDataLength = handler.ReceivedDataLength;
                    this.Notify(connection, this.DataCallback, callback => callback.DataReceived(this, receivedData, receivedDataLength));

                    if (!connection.ShuttingDown)
                    {
                        handler.StartReceive(this, ReceiveCallback, connection);
                    }
                }
            }
            catch (Exception error)
            {
                if (connection.ShuttingDown)
                {
                    return;
                }

                if (this.IsTransientReceiveError(error))
                {
                    try
                    {
                        handler.StartReceive(this, ReceiveCallback, connection);
                        return;
                    }
                    catch (Exception restartError)
                    {
                        error = restartError;
                    }
                }

                this.Notify(connection, this.DataCallback, callback => callback.ReceiveFailed(this, error.Message));
            }
        }
    }
}
