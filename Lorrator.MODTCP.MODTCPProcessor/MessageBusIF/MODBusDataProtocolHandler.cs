/*
 * Turns MODBusRequest objects into MODBus TCP frames for sending and turns received frames back
 * into MODBusResponse objects. Each outgoing frame is built whole by CreateHeader: a six-byte
 * header holding the transaction ID, two zero bytes and the body length, followed by the
 * MODPDU-encoded body. On receive, the base handler first reads the six header bytes, uses
 * ProcessHeader's length to read the body, then ReceiveComplete parses header and body together.
 * The downloadRequest flag links the two directions: it is set when a frame is built and read when
 * a reply is parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TP.Library.ProtocolHandlers;
using TP.Library.Sockets.Connection;
using TP.Library.Sockets;
using Lorrator.Library.DataEntities.Messages.MODBus;
using static Lorrator.Library.Hardware.HardwareLayout;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    class MODBusDataProtocolHandler : HeaderProtocolHandler
    {
        #region private fields

        private const Int32 ModBusHeaderTxLength = 6;
        private const Int32 ModBusHeaderRxLength = 6;

        private object receivedData;

        private Int32 receivedDataLength;

        /// <summary>
        /// Set when the last request sent was a log page read (512 registers), whose reply is
        /// parsed as a download.
        /// </summary>
        private bool downloadRequest;
        #endregion

        public override object ReceivedData
        {
            get
            {
                return receivedData;
            }
        }

        public override Int32 ReceivedDataLength
        {
            get
            {
                return receivedDataLength;
            }
        }

        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
           // A true result means the base handler has read a complete header and body.
           bool result = base.ReceiveComplete(bytesReceived, socket, callback, socketState);
           if (result)
           {
               // Process an IP PDU to obtain a MOD PDU
               try
               {
                   // The header bytes are put back in front of the body so MODPDU parses the whole
                   // frame from offset 0.
                   List<byte> rawData = new List<byte>();
                   rawData.AddRange(HeaderBytes);
                   rawData.AddRange(base.ReceivedData as byte[]);
                   byte[] received = rawData.ToArray();
                   // downloadRequest reflects the most recent request framed by CreateHeader.
                   MODBusResponse response = MODPDU.Create(received, 0, DeviceProtocol.ProtocolType.MODBus, downloadRequest);

                   // Extract the IP payload - Note could be smaller than the header specfied body length
                   receivedData = response;
                   // The length covers header plus body, not only the body.
                   receivedDataLength = received.Length;
               }
               catch
               {
                   // If parsing throws, callers get the raw body bytes and the base length instead
                   // of a MODBusResponse.
                   receivedData = base.ReceivedData;
                   receivedDataLength = base.ReceivedDataLength;
               }
           }
           return result;
        }

        protected override byte[] CreateBody(object obj)
        {
            // Returns no separate body, because CreateHeader emits the complete frame.
            return null;
        }

        protected override byte[] CreateHeader(Int32 dataLength, object obj)
        {
            byte[] result = null;
            // Only read requests with a known function type and writes that MODPDU can encode
            // produce a frame; anything else returns null.
            if (obj is MODBusRequest)
            {
                // Convert to MOD TCP PDU and get length
                MODBusRequest request = (MODBusRequest)obj;
                // code is only used to reject reads of unlisted types; the function byte actually
                // sent comes from the MODPDU body.
                byte? code = null;
                if (request.Read)
                {
                    if (request.Type == Function.HoldingRegisters)
                    {
                        code = 0x03;
                    }
                    else if (request.Type == Function.Registers)
                    {
                        code = 0x04;
                    }
                    else if (request.Type == Function.DiscreteInputs)
                    {
                        code = 0x02;
                    }
                    else if (request.Type == Function.Coils)
                    {
                        code = 0x01;
                    }
                }
                byte[] body = MODPDU.Create(obj, DeviceProtocol.ProtocolType.MODBus);
                // Writes need no code here, and a null body from MODPDU also leaves the result
                // null.
                if (((code != null) || (!request.Read)) && (body != null))
                {
                    // Example: a Registers read of 512 sets the flag; 511 registers or a
                    // HoldingRegisters read clears it.
                    downloadRequest = request.Read && request.Type == Function.Registers && request.Quantity == 512;

                    // Length
                    UInt16 bodyLength = (UInt16)body.Length;
                    // Example: TransactionID 0x1234 with a 5-byte body gives 12 34 00 00 00 05,
                    // then the body.
                    List<byte> buffer = new List<byte> { (byte)(request.TransactionID >> 8), (byte)(request.TransactionID & 0xFF), 0, 0, (byte)(bodyLength >> 8), (byte)(bodyLength & 0xFF) };
                    buffer.AddRange(body);

                    result = buffer.ToArray();
                }

            }
            return result;
        }


        protected override Int32 ProcessHeader()
        {
            // Big-endian body length from header bytes 4 and 5; for example, 0x00 0x06 means six
            // body bytes follow.
            return (HeaderBytes[4] << 8) | HeaderBytes[5];
        }

        protected override int HeaderLength
        {
            get
            {
                // Six header bytes are read before the body length is known.
                return ModBusHeaderRxLength;
            }
        }
    }
}
