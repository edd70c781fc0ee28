// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Net;
using TP.Library.Sockets.Connectionless;

namespace TP.Library.ProtocolHandlers
{
    /// <summary>
    /// One datagram is one message. A received datagram is delivered as a byte[] and its sender
    /// is kept in <see cref="RemoteEndPoint"/>. Sending takes a byte[]; the destination comes from
    /// a <see cref="ConnectionLessInfo"/> passed as the socket state, or else is the sender of the
    /// last datagram received. Works only on a UdpServer.
    /// </summary>
    public class UdpProtocolHandler : DataProtocolHandler
    {
        /// <summary>
        /// The largest possible UDP payload.
        /// </summary>
        private const int MaximumDatagramSize = 65535;

        private byte[] receiveBuffer;

        /// <summary>
        /// Gets the sender of the datagram received last.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Starts sending a byte[] as one datagram.
        /// </summary>
        /// <param name="obj">The bytes to send.</param>
        /// <param name="socket">The UdpServer to send on.</param>
        /// <param name="callback">The socket's send callback.</param>
        /// <param name="socketState">The socket's state, or a <see cref="ConnectionLessInfo"/> that
        /// carries the destination and the socket's state.</param>
        public override void Send(object obj, IProtocolHandlerSend socket, AsyncCallback callback, object socketState)
        {
            byte[] bytes = obj as byte[];
            if (bytes == null)
            {
                throw new NotSupportedException("Only byte[] can be sent as a datagram, not " + (obj == null ? "null" : obj.GetType().Name));
            }

            IPEndPoint destination = this.RemoteEndPoint;
            object state = socketState;

            ConnectionLessInfo info = socketState as ConnectionLessInfo;
            if (info != null)
            {
                destination = info.EndPoint;
                state = info.SocketState;
            }

            if (destination == null)
            {
                throw new InvalidOperationException("No destination for the datagram");
            }

            IDatagramSocket datagramSocket = socket as IDatagramSocket;
            if (datagramSocket == null)
            {
                throw new NotSupportedException("UdpProtocolHandler needs a UdpServer");
            }

            this.SendInProgress = true;

            try
            {
                datagramSocket.BeginSendTo(bytes, 0, bytes.Length, destination, callback, state);
            }
            catch
            {
                this.SendInProgress = false;
                this.TransmitError = true;
                throw;
            }
        }

        /// <summary>
        /// Starts receiving one datagram.
        /// </summary>
        /// <param name="socket">The socket to receive on.</param>
        /// <param name="callback">The socket's receive callback.</param>
        /// <param name="socketState">The socket's state.</param>
        public override void StartReceive(IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            if (this.receiveBuffer == null)
            {
                this.receiveBuffer = new byte[MaximumDatagramSize];
            }

            socket.BeginReceive(this.receiveBuffer, 0, this.receiveBuffer.Length, callback, socketState);
        }

        /// <summary>
        /// Delivers the datagram as a byte[] and records its sender.
        /// </summary>
        /// <param name="bytesReceived">The datagram length.</param>
        /// <param name="socket">The socket that received.</param>
        /// <param name="callback">The socket's receive callback.</param>
        /// <param name="socketState">The socket's state.</param>
        /// <returns>Always true: every datagram is a whole message.</returns>
        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            byte[] datagram = new byte[bytesReceived];
            Array.Copy(this.receiveBuffer, datagram, bytesReceived);

            IDatagramSocket datagramSocket = socket as IDatagramSocket;
            this.RemoteEndPoint = datagramSocket == null ? null : datagramSocket.LastRemoteEndPoint;
            this.ReceivedData = datagram;
            this.ReceivedDataLength = bytesReceived;
            return true;
        }
    }
}
