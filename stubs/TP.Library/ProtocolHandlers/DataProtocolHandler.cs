// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;

namespace TP.Library.ProtocolHandlers
{
    /// <summary>
    /// Turns objects into bytes for a socket and received bytes back into messages. The socket
    /// calls <see cref="Send"/> for each queued object and <see cref="SendComplete"/> when the
    /// bytes have gone; it calls <see cref="StartReceive"/> to begin a message and
    /// <see cref="ReceiveComplete"/> after each read, which returns true once a whole message is in
    /// <see cref="ReceivedData"/>. A handler keeps per-connection state, so each socket needs its
    /// own instance. The defaults here pass raw bytes through: a byte[] is sent as it is, and each
    /// read is one message.
    /// </summary>
    public abstract class DataProtocolHandler
    {
        /// <summary>
        /// Size of the buffer used by the default <see cref="StartReceive"/>.
        /// </summary>
        private const int RawBufferSize = 4096;

        private volatile bool sendInProgress;
        private volatile bool transmitError;
        private byte[] rawBuffer;

        /// <summary>
        /// Gets or sets the message completed by the last <see cref="ReceiveComplete"/> that
        /// returned true.
        /// </summary>
        public virtual object ReceivedData { get; protected set; }

        /// <summary>
        /// Gets or sets the length in bytes of the message in <see cref="ReceivedData"/>.
        /// </summary>
        public virtual int ReceivedDataLength { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether a send has been started and not yet completed.
        /// The socket sends the next queued object only when this is false.
        /// </summary>
        public bool SendInProgress
        {
            get
            {
                return this.sendInProgress;
            }

            protected set
            {
                this.sendInProgress = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a send has failed. The socket sends nothing
        /// more until the next connect resets it.
        /// </summary>
        public bool TransmitError
        {
            get
            {
                return this.transmitError;
            }

            protected set
            {
                this.transmitError = value;
            }
        }

        /// <summary>
        /// Starts sending one object. The default sends a byte[] as it is.
        /// </summary>
        /// <param name="obj">The object to send.</param>
        /// <param name="socket">The socket to send on.</param>
        /// <param name="callback">The socket's send callback.</param>
        /// <param name="socketState">The socket's state, passed back to the callback.</param>
        public virtual void Send(object obj, IProtocolHandlerSend socket, AsyncCallback callback, object socketState)
        {
            byte[] bytes = obj as byte[];
            if (bytes == null)
            {
                throw new NotSupportedException("Only byte[] can be sent without a protocol, not " + (obj == null ? "null" : obj.GetType().Name));
            }

            this.BeginSendBytes(bytes, socket, callback, socketState);
        }

        /// <summary>
        /// Called by the socket when a send has completed. The default ends the send.
        /// </summary>
        /// <param name="socket">The socket that sent.</param>
        /// <param name="callback">The socket's send callback.</param>
        /// <param name="socketState">The socket's state.</param>
        public virtual void SendComplete(IProtocolHandlerSend socket, AsyncCallback callback, object socketState)
        {
            this.SendInProgress = false;
        }

        /// <summary>
        /// Starts receiving a new message. The default reads whatever arrives into a buffer.
        /// </summary>
        /// <param name="socket">The socket to receive on.</param>
        /// <param name="callback">The socket's receive callback.</param>
        /// <param name="socketState">The socket's state, passed back to the callback.</param>
        public virtual void StartReceive(IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            if (this.rawBuffer == null)
            {
                this.rawBuffer = new byte[RawBufferSize];
            }

            socket.BeginReceive(this.rawBuffer, 0, this.rawBuffer.Length, callback, socketState);
        }

        /// <summary>
        /// Called by the socket after each read of at least one byte. When the message is not yet
        /// complete the handler starts the next read itself and returns false; when it is complete
        /// it sets <see cref="ReceivedData"/> and <see cref="ReceivedDataLength"/>, starts no read
        /// and returns true. The default treats each read as one message of bytes.
        /// </summary>
        /// <param name="bytesReceived">How many bytes the read delivered.</param>
        /// <param name="socket">The socket to receive on.</param>
        /// <param name="callback">The socket's receive callback.</param>
        /// <param name="socketState">The socket's state.</param>
        /// <returns>True when a whole message has been received.</returns>
        public virtual bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            byte[] data = new byte[bytesReceived];
            Array.Copy(this.rawBuffer, data, bytesReceived);
            this.ReceivedData = data;
            this.ReceivedDataLength = bytesReceived;
            return true;
        }

        /// <summary>
        /// Clears <see cref="SendInProgress"/> and <see cref="TransmitError"/>. The socket calls
        /// this each time a connection is made.
        /// </summary>
        protected internal virtual void ResetTransmit()
        {
            this.SendInProgress = false;
            this.TransmitError = false;
        }

        /// <summary>
        /// Starts sending a whole buffer: marks the send in progress, and marks a transmit error
        /// if the socket refuses it.
        /// </summary>
        /// <param name="bytes">The bytes to send.</param>
        /// <param name="socket">The socket to send on.</param>
        /// <param name="callback">The socket's send callback.</param>
        /// <param name="socketState">The socket's state.</param>
        protected void BeginSendBytes(byte[] bytes, IProtocolHandlerSend socket, AsyncCallback callback, object socketState)
        {
            this.SendInProgress = true;

            try
            {
                socket.BeginSend(bytes, 0, bytes.Length, callback, socketState);
            }
            catch
            {
                this.SendInProgress = false;
                this.TransmitError = true;
                throw;
            }
        }
    }
}
