// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Globalization;
using System.IO;
using System.Text;
using TP.Library.Helpers;

namespace TP.Library.ProtocolHandlers
{
    /// <summary>
    /// Frames text messages with a header of the body's byte length in zero-padded ASCII decimal
    /// digits, e.g. "00012" for a 12 byte body with 5 digits. The body is UTF-8 text: a string is
    /// sent as it is, any other object as its XML. A received message is delivered as the body
    /// string; it is not deserialised.
    /// </summary>
    public class ASCIILengthPrefixXMLProtocolHandler : HeaderProtocolHandler
    {
        private readonly int lengthDigits;
        private readonly int maximumLength;

        /// <summary>
        /// Initializes a new instance of the <see cref="ASCIILengthPrefixXMLProtocolHandler"/>
        /// class.
        /// </summary>
        /// <param name="lengthDigits">How many decimal digits the length header has (1 to 9).</param>
        public ASCIILengthPrefixXMLProtocolHandler(int lengthDigits)
        {
            if (lengthDigits < 1 || lengthDigits > 9)
            {
                throw new ArgumentOutOfRangeException("lengthDigits");
            }

            this.lengthDigits = lengthDigits;

            int maximum = 1;
            for (int i = 0; i < lengthDigits; i++)
            {
                maximum *= 10;
            }

            this.maximumLength = maximum - 1;
        }

        /// <summary>
        /// Gets the header length, which is the number of length digits.
        /// </summary>
        protected override int HeaderLength
        {
            get
            {
                return this.lengthDigits;
            }
        }

        /// <summary>
        /// Receives the framed body and delivers it as a string.
        /// </summary>
        /// <param name="bytesReceived">How many bytes the read delivered.</param>
        /// <param name="socket">The socket to receive on.</param>
        /// <param name="callback">The socket's receive callback.</param>
        /// <param name="socketState">The socket's state.</param>
        /// <returns>True when a whole message has been received.</returns>
        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            bool complete = base.ReceiveComplete(bytesReceived, socket, callback, socketState);

            if (complete)
            {
                byte[] bodyBytes = base.ReceivedData as byte[];
                this.ReceivedData = bodyBytes == null ? string.Empty : Encoding.UTF8.GetString(bodyBytes);
            }

            return complete;
        }

        /// <summary>
        /// Creates the body: the string itself, or the object's XML, as UTF-8.
        /// </summary>
        /// <param name="obj">The object being sent.</param>
        /// <returns>The body bytes.</returns>
        protected override byte[] CreateBody(object obj)
        {
            string text = obj as string;
            if (text == null)
            {
                text = XmlHelper.ToString(obj);
            }

            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Creates the length header.
        /// </summary>
        /// <param name="dataLength">The body length in bytes.</param>
        /// <param name="obj">The object being sent.</param>
        /// <returns>The ASCII digits of the length.</returns>
        protected override byte[] CreateHeader(int dataLength, object obj)
        {
            if (dataLength > this.maximumLength)
            {
                throw new InvalidDataException(string.Format("Message of {0} bytes is too long for a {1} digit length", dataLength, this.lengthDigits));
            }

            return Encoding.ASCII.GetBytes(dataLength.ToString("D" + this.lengthDigits, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the body length from the ASCII digits of the header.
        /// </summary>
        /// <returns>The body length.</returns>
        protected override int ProcessHeader()
        {
            int length = 0;

            foreach (byte digit in this.HeaderBytes)
            {
                if (digit < (byte)'0' || digit > (byte)'9')
                {
                    throw new InvalidDataException("Invalid length header: " + Encoding.ASCII.GetString(this.HeaderBytes));
                }

                length = (length * 10) + (digit - (byte)'0');
            }

            return length;
        }
    }
}
