/*
 * Splits an incoming Modbus RTU byte stream into whole reply frames, and sends RTU requests.
 * Receiving is a small state machine. StartReceive asks NextBlockSize how many bytes to read, and
 * ReceiveComplete keeps reading until that block is full. ProcessData then appends the block to
 * the frame and works out the next block from the function code and byte count. After the CRC
 * block, MODPDU.Create parses the frame. Send records the request's transaction ID and whether it
 * is a download read, and reply parsing uses both, so each reply is stamped with the last request
 * sent.
 */
using TP.Library.ProtocolHandlers;

using System.Collections.Generic;
using Lorrator.Library.DataEntities.Messages.MODBus;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    class MODRTUDataProtocolHandler : DataProtocolHandler
    {
        private enum ReadState
        {
            Header,
            Block2,
            CRC,
            LastBlock,
            CompletedRead,
        }

        private volatile int totalLengthReceived;
        
        private object receivedData;
        public override object ReceivedData { get { return receivedData; } protected set { receivedData = value; } }

        private int receivedDataLength;
        public override int ReceivedDataLength { get { return receivedDataLength; } }
        
        private byte[] receiveBuffer = null;
        private volatile int blockLengthToRead;
        private volatile int currentLengthRead;

        /// <summary>
        /// Both come from the last Send; RTU frames carry no transaction ID, so this one is copied
        /// onto the parsed response.
        /// </summary>
        private ushort transactionID;
        private bool downloadRequest;

        public MODRTUDataProtocolHandler()
        {
        }

        private ReadState readState;
        private int amountRequired;
        private List<byte> fullPacket;
        private byte functionCode;
        /// <summary>
        /// Set again on each header and false only for write-reply function codes; it overrides
        /// Read on the parsed response.
        /// </summary>
        private bool reading = true;  //Default

        /// <summary>
        /// Returns the size of the next block to read, and 0 means the frame is complete. Entering
        /// Header starts a new frame buffer. CompletedRead returns 0 and switches back to Header,
        /// so the following call starts the next frame.
        /// </summary>
        public int NextBlockSize()
        {
            int result = 0;
            switch (readState)
            {
                case ReadState.Header:
                    result = 3;
                    fullPacket = new List<byte>();
                    break;

                case ReadState.Block2:
                case ReadState.CRC:
                case ReadState.LastBlock:
                    result = amountRequired;
                    break;

                case ReadState.CompletedRead:
                    readState = ReadState.Header;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Called once a block is full: appends its bytes to fullPacket, then uses the state to
        /// pick the next block. For a function 3 reply with byte count 4 this gives a 3-byte
        /// header, a 4-byte LastBlock and a 2-byte CRC, 9 bytes in all.
        /// </summary>
        private void ProcessData()
        {
            // Only the first blockLengthToRead bytes are copied, because receiveBuffer may have
            // grown larger for an earlier block.
            for (int i = 0; i < blockLengthToRead; i++)
            {
                fullPacket.Add(receiveBuffer[i]);
            }

            switch (readState)
            {
                case ReadState.Header:
                    reading = true;
                    // An exception reply has only one more byte, the code, already read as the
                    // header's third byte. Only the two CRC bytes remain, so the frame is 5 bytes
                    // long.
                    if ((receiveBuffer[1] & 0x80) != 0)
                    {
                        readState = ReadState.CRC;
                        amountRequired = 2;
                    }
                    else
                    {
                        functionCode = receiveBuffer[1];
                        switch (functionCode)
                        {
                            case 0x01:
                            case 0x02:
                            case 0x03:
                            case 0x17:
                                amountRequired = (int)receiveBuffer[2];
                                readState = ReadState.LastBlock;
                                break;

                            // A read of 512 registers asks for 512 * 2 = 1024 bytes, which a
                            // one-byte count cannot hold.
                            case 0x04:
                                amountRequired = (int)receiveBuffer[2];
                                if (downloadRequest && amountRequired == 0)  //zero byte count from modbus means 1024 for 0x04 function
                                {
                                    amountRequired = 1024;
                                }
                                readState = ReadState.LastBlock;
                                break;

                            case 0x05:
                            case 0x06:
                            case 0x0F:
                            case 0x10:
                                reading = false;
                                // A write reply echoes the start and a value or quantity, four
                                // bytes after unit and function. One of them is already read in
                                // the header, so three remain before the CRC: for function 6 that
                                // is 3 + 3 + 2 = 8 bytes.
                                amountRequired = 3;
                                readState = ReadState.LastBlock;
                                break;

                            case 0x0B:
                                amountRequired = 3;
                                readState = ReadState.LastBlock;
                                break;

                            // This reply has only the status byte, which was already read in the
                            // header, so the CRC follows.
                            case 0x07:
                                amountRequired = 2;
                                readState = ReadState.CRC;
                                break;

                            case 0x0C:
                                // The byte count covers the six bytes of status, event count and
                                // message count as well as the events.
                                amountRequired = (int)receiveBuffer[2];
                                readState = ReadState.LastBlock;
                                break;
                        }
                    }
                    break;

                case ReadState.LastBlock:
                    amountRequired = 2;
                    readState = ReadState.CRC;
                    break;

                case ReadState.CRC:
                    // The whole frame, CRC included, is parsed as RTU; downloadRequest makes the
                    // parser take the value count from the frame length instead of the byte count.
                    receivedData = MODPDU.Create(fullPacket.ToArray(), 0, DeviceProtocol.ProtocolType.RTU, downloadRequest);
                    if (receivedData is MODBusResponse)
                    {
                        ((MODBusResponse)receivedData).Read = reading;
                        ((MODBusResponse)receivedData).TransactionID = transactionID;
                    }
                    // The next NextBlockSize call sees CompletedRead and returns 0 itself, which
                    // ends the frame.
                    amountRequired = 0;
                    readState = ReadState.CompletedRead;
                    break;

                case ReadState.CompletedRead:
                    readState = ReadState.Header;
                    break;
            }
        }

        /// <summary>
        /// A byte array is sent as it is, with transactionID set to ushort.MaxValue because there
        /// is no request to take an ID from; anything else is built into an RTU frame. If no frame
        /// results, nothing is sent and SendInProgress is left unchanged.
        /// </summary>
        public override void Send(object obj, IProtocolHandlerSend socket, System.AsyncCallback callback, object socketState)            
        {
            downloadRequest = false;
            byte[] fullPDU;
            if (obj is byte[])
            {
                fullPDU = obj as byte[];
                transactionID = ushort.MaxValue;
            }
            else
            {
                fullPDU = MODPDU.Create(obj, DeviceProtocol.ProtocolType.RTU);
                if (obj is MODBusRequest)
                {
                    transactionID = ((MODBusRequest)obj).TransactionID;
                    MODBusRequest request = obj as MODBusRequest;
                    if (request.Read)
                    {
                        // A read of 512 Registers is the download case, whose reply carries byte
                        // count 0; ProcessData and MODPDU.Create handle it.
                        if (request.Type == Library.Hardware.HardwareLayout.Function.Registers && request.Quantity == 512)
                        {
                            downloadRequest = true;
                        }
                    }
                }
                else
                {
                    transactionID = ushort.MaxValue;
                }
            }
            if (fullPDU != null)
            {
                SendInProgress = true;

                try
                {
                    socket.BeginSend(fullPDU, 0, fullPDU.Length, callback, socketState);
                }
                catch
                {
                    // A failed BeginSend sets TransmitError before the exception is passed on, and
                    // SendInProgress stays true.
                    TransmitError = true;
                    throw;
                }
            }
            return;
        }

        public override void SendComplete(IProtocolHandlerSend socket, System.AsyncCallback callback, object socketState)
        {
            // Only clears SendInProgress; the callback and state are not used here.
            this.SendInProgress = false;
        }

        public override void StartReceive(IProtocolHandlerReceive socket, System.AsyncCallback callback, object socketState)
        {
            // The counters restart for the new frame, and the block size comes from the current
            // state.
            this.blockLengthToRead = this.NextBlockSize();
            this.currentLengthRead = 0;
            this.totalLengthReceived = 0;
            // The buffer is reused and only grows, so after a download reply it stays at least
            // 1024 bytes.
            if (this.receiveBuffer == null || this.receiveBuffer.Length < this.blockLengthToRead)
            {
                this.receiveBuffer = new byte[this.blockLengthToRead];
            }
            socket.BeginReceive(this.receiveBuffer, 0, this.blockLengthToRead, callback, socketState);
        }

        /// <summary>
        /// Returns true only when a whole frame has been read and parsed, with ReceivedDataLength
        /// set to its total bytes. Otherwise it starts the next read and returns false.
        /// </summary>
        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, System.AsyncCallback callback, object socketState)
        {
            bool result = false;
            this.totalLengthReceived += bytesReceived;
            this.currentLengthRead += bytesReceived;

            if (blockLengthToRead == currentLengthRead)
            {
                ProcessData();
                blockLengthToRead = NextBlockSize();
                currentLengthRead = 0;

                if (blockLengthToRead == 0)
                {
                    result = true;
                    receivedDataLength = totalLengthReceived;
                }
                else
                {
                    if (receiveBuffer == null || receiveBuffer.Length < blockLengthToRead)
                    {
                        receiveBuffer = new byte[blockLengthToRead];
                    }
                    socket.BeginReceive(receiveBuffer, 0, blockLengthToRead, callback, socketState);
                }
            }
            else
            {
                // A short read continues into the same buffer at the offset already filled, asking
                // only for the bytes still missing.
                int readAmount = blockLengthToRead - currentLengthRead;
                socket.BeginReceive( receiveBuffer, currentLengthRead, readAmount, callback, socketState);
            }
            return result;
        }
    }
}
