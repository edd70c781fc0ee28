// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.IO;

namespace TP.Library.ProtocolHandlers
{
    /// <summary>
    /// Frames each message as a fixed-length header followed by a body whose length the header
    /// gives. Receiving reads exactly <see cref="HeaderLength"/> bytes into
    /// <see cref="HeaderBytes"/>, asks <see cref="ProcessHeader"/> for the body length, reads
    /// exactly that many bytes and delivers the body (without the header) as a byte[] in
    /// <see cref="DataProtocolHandler.ReceivedData"/>. Sending transmits
    /// <see cref="CreateHeader"/> followed by <see cref="CreateBody"/>; either may be null, and
    /// nothing is sent when both are.
    /// </summary>
    public abstract class HeaderProtocolHandler : DataProtocolHandler
    {
        private bool readingHeader;
        private byte[] body;
        private int offset;

        /// <summary>
        /// Gets the header bytes of the message being received, or of the last one received.
        /// </summary>
        protected byte[] HeaderBytes { get; private set; }

        /// <summary>
        /// Gets the length of the header in bytes.
        /// </summary>
        protected abstract int HeaderLength { get; }

        /// <summary>
        /// Starts sending one object as header plus body.
        /// </summary>
        /// <param name="obj">The object to send.</param>
        /// <param name="socket">The socket to send on.</param>
        /// <param name="callback">The socket's send callback.</param>
        /// <param name="socketState">The socket's state.</param>
        public override void Send(object obj, IProtocolHandlerSend socket, AsyncCallback callback, object socketState)
        {
            byte[] bodyBytes = this.CreateBody(obj);
            byte[] headerBytes = this.CreateHeader(bodyBytes == null ? 0 : bodyBytes.Length, obj);

            int headerLength = headerBytes == null ? 0 : headerBytes.Length;
            int bodyLength = bodyBytes == null ? 0 : bodyBytes.Length;

            if (headerLength + bodyLength == 0)
            {
                return;
            }

            byte[] frame = new byte[headerLength + bodyLength];
            if (headerLength > 0)
            {
                Array.Copy(headerBytes, 0, frame, 0, headerLength);
            }

            if (bodyLength > 0)
            {
                Array.Copy(bodyBytes, 0, frame, headerLength, bodyLength);
            }

            this.BeginSendBytes(frame, socket, callback, socketState);
        }

        /// <summary>
        /// Starts receiving a new message with its header.
        /// </summary>
        /// <param name="socket">The socket to receive on.</param>
        /// <param name="callback">The socket's receive callback.</param>
        /// <param name="socketState">The socket's state.</param>
        public override void StartReceive(IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            int headerLength = this.HeaderLength;
            if (headerLength <= 0)
            {
                throw new InvalidOperationException("The header length must be positive");
            }

            this.HeaderBytes = new byte[headerLength];
            this.body = null;
            this.offset = 0;
            this.readingHeader = true;

            socket.BeginReceive(this.HeaderBytes, 0, headerLength, callback, socketState);
        }

        /// <summary>
        /// Counts the bytes read, asks for the rest of the header or body, and completes the
        /// message when the whole body has arrived.
        /// </summary>
        /// <param name="bytesReceived">How many bytes the read delivered.</param>
        /// <param name="socket">The socket to receive on.</param>
        /// <param name="callback">The socket's receive callback.</param>
        /// <param name="socketState">The socket's state.</param>
        /// <returns>True when a whole message has been received.</returns>
        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            this.offset += bytesReceived;

            if (this.readingHeader)
            {
                if (this.offset < this.HeaderBytes.Length)
                {
                    socket.BeginReceive(this.HeaderBytes, this.offset, this.HeaderBytes.Length - this.offset, callback, socketState);
                    return false;
                }

                int bodyLength = this.ProcessHeader();
                if (bodyLength < 0)
                {
                    throw new InvalidDataException("Invalid body length in header: " + bodyLength);
                }

                this.readingHeader = false;
                this.body = new byte[bodyLength];
                this.offset = 0;
            }

            if (this.offset < this.body.Length)
            {
                socket.BeginReceive(this.body, this.offset, this.body.Length - this.offset, callback, socketState);
                return false;
            }

            this.ReceivedData = this.body;
            this.ReceivedDataLength = this.body.Length;
            return true;
        }

        /// <summary>
        /// Reads the body length from <see cref="HeaderBytes"/>.
        /// </summary>
        /// <returns>The length of the body that follows the header.</returns>
        protected abstract int ProcessHeader();

        /// <summary>
        /// Creates the header sent before the body.
        /// </summary>
        /// <param name="dataLength">The length of the body from <see cref="CreateBody"/>.</param>
        /// <param name="obj">The object being sent.</param>
        /// <returns>The header bytes, or null for none.</returns>
        protected abstract byte[] CreateHeader(int dataLength, object obj);

        /// <summary>
        /// Creates the body for an object.
        /// </summary>
        /// <param name="obj">The object being sent.</param>
        /// <returns>The body bytes, or null for none.</returns>
        protected abstract byte[] CreateBody(object obj);
    }
}
