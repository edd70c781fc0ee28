/*
 * Reads Modbus RTU reply frames from a serial port in blocks, and writes requests built by MODPDU
 * or given as raw bytes. Write records the transaction ID, whether the request is a 512-register
 * download, and the frame as outstanding. NextBlockSize and ProcessData form a state machine: a
 * 3-byte header, then a body whose length comes from the function code, then 2 CRC bytes, and a
 * size of 0 when the frame is done. ReadComplete re-reads until each block is full and returns
 * true once a whole frame has been parsed into a MODBusResponse. ProcessTimer drops the
 * outstanding write once its 1000 ms period has elapsed.
 */
using System.Collections.Generic;
using Lorrator.Library.ReadWriteProtocolHandlers;
using TP.Library.Threading;
using Lorrator.Library.DataEntities.Messages.MODBus;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    /// <summary>
    /// Serial-port version of the RTU block reader. As with the socket handler, SerialComms starts
    /// the next frame's read after each completed frame.
    /// </summary>
    class SerialRTUDataProtocolHandler : ReadWriteProtocolHandler
    {
        /// <summary>
        /// Names the block that the next read will fill within the current frame.
        /// </summary>
        private enum ReadState
        {
            Header,
            Block2,
            CRC,
            LastBlock,
            CompletedRead,
        }
        /// <summary>
        /// Tracks how long the last frame has been outstanding; it is dropped after 1000 ms or once
        /// a reply completes.
        /// </summary>
        private TimePeriod transmitTimeout = new TimePeriod();

        /// <summary>
        /// Counts the bytes of the current frame across all its blocks and becomes
        /// ReceivedDataLength when the frame ends.
        /// </summary>
        private volatile int totalLengthReceived;
        
        private object receivedData;
        public override object ReceivedData { get { return receivedData; } }
        
        private int receivedDataLength;
        public override int ReceivedDataLength { get { return receivedDataLength; } }
        
        /// <summary>
        /// Holds only the block being read; ProcessData copies it into fullPacket before the next
        /// block overwrites it.
        /// </summary>
        private byte[] receiveBuffer = null;
        private volatile int blockLengthToRead;
        private volatile int currentLengthRead;

        /// <summary>
        /// The last frame written and not yet answered; only whether it is null is checked.
        /// </summary>
        private byte[] outstandingWrite;
        /// <summary>
        /// RTU frames carry no transaction ID, so the one from the last Write is copied onto the
        /// parsed response.
        /// </summary>
        private ushort transactionID;
        private bool downloadRequest;

        private ReadState readState;
        private int amountRequired;
        /// <summary>
        /// Gathers the whole frame from unit ID to CRC, because MODPDU checks the CRC over the full
        /// array from index 0.
        /// </summary>
        private List<byte> fullPacket;
        private byte functionCode;

        /// <summary>
        /// Header also starts a new packet list; CompletedRead gives 0 to end the frame and moves
        /// back to Header.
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
        /// Appends the finished block to the packet and then picks the next block from the state
        /// just completed.
        /// </summary>
        private void ProcessData()
        {
            for (int i = 0; i < blockLengthToRead; i++)
            {
                fullPacket.Add(receiveBuffer[i]);
            }

            switch (readState)
            {
                case ReadState.Header:
                    // An exception reply has the top bit of the function set and its code already
                    // in the third header byte, so only the CRC remains and the frame is 5 bytes.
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
                                // The third header byte is the byte count; for example, a function
                                // 3 read of 10 registers reports 20, so 20 body bytes are read
                                // before the CRC.
                                amountRequired = (int)receiveBuffer[2];
                                readState = ReadState.LastBlock;
                                break;

                            case 0x04:
                                amountRequired = (int)receiveBuffer[2];
                                // As over TCP, a download reply's zero byte count stands for 1024.
                                if (downloadRequest && amountRequired == 0)
                                {
                                    amountRequired = 1024;
                                }
                                readState = ReadState.LastBlock;
                                break;

                            // Write echoes have 4 bytes after the function; one is already read as
                            // the header's third byte, so 3 remain.
                            case 0x05:
                            case 0x06:
                            case 0x0B:
                            case 0x0F:
                            case 0x10:
                                amountRequired = 3;
                                readState = ReadState.LastBlock;
                                break;

                            // This reply has only a status byte, already read in the header, so
                            // the CRC follows.
                            case 0x07:
                                amountRequired = 2;
                                readState = ReadState.CRC;
                                break;

                            // The byte count covers status, event count and message count as well
                            // as the events.
                            case 0x0C:
                                amountRequired = (int)receiveBuffer[2];
                                readState = ReadState.LastBlock;
                                break;
                        }
                    }
                    break;

                // Every body is followed by the 2-byte CRC.
                case ReadState.LastBlock:
                    amountRequired = 2;
                    readState = ReadState.CRC;
                    break;

                case ReadState.CRC:
                    // The download flag from the last Write decides how the reply is parsed, so
                    // one request must be answered before the next is written.
                    receivedData = MODPDU.Create(fullPacket.ToArray(), 0, DeviceProtocol.ProtocolType.RTU, downloadRequest);
                    if(receivedData is MODBusResponse)
                    {
                        ((MODBusResponse)receivedData).TransactionID = transactionID;
                    }
                    amountRequired = 0;
                    readState = ReadState.CompletedRead;
                    break;

                case ReadState.CompletedRead:
                    readState = ReadState.Header;
                    break;
            }
        }

        /// <summary>
        /// Clears a timed-out outstanding write; it never returns a frame to resend.
        /// </summary>
        public override byte[] ProcessTimer()
        {
            if (outstandingWrite != null && transmitTimeout.HasElapsed)
            {
                outstandingWrite = null;
            }
            return null;
        }

        public override void Write(object obj, IProtocolHandlerWrite port, System.AsyncCallback callback, object state)
        {
            byte[] fullPDU;
            // Reset for each write so that an earlier download request does not change how a later
            // reply is parsed.
            downloadRequest = false;
            if (obj is byte[])
            {
                // Raw frames are written unchanged; no CRC is added to them.
                fullPDU = obj as byte[];
                transactionID = ushort.MaxValue;
            }
            else
            {
                // Objects that are not a MODBusRequest give null here, so nothing is written.
                fullPDU = MODPDU.Create(obj, DeviceProtocol.ProtocolType.RTU);
                if (obj is MODBusRequest)
                {
                    transactionID = ((MODBusRequest)obj).TransactionID;
                    MODBusRequest request = obj as MODBusRequest;
                    // A 512-register input read is the download case, as over TCP.
                    downloadRequest = request.Read && request.Type == Library.Hardware.HardwareLayout.Function.Registers && request.Quantity == 512;
                }
                else
                {
                    transactionID = ushort.MaxValue;
                }
            }
            if (fullPDU != null)
            {
                try
                {
                    port.BeginWrite(fullPDU, 0, fullPDU.Length, callback, state);
                    // Both are set only after BeginWrite returns, so a throwing write leaves no
                    // pending entry.
                    outstandingWrite = fullPDU;
                    transmitTimeout.InitialiseFromMilliseconds(1000);
                }
                catch
                {
                    // Marked before the exception is rethrown so the error stays recorded after
                    // the caller catches it.
                    WriteError = true;
                    throw;
                }
            }
            return;
        }

        public override void WriteComplete(IProtocolHandlerWrite port, System.AsyncCallback callback, object state)
        {
            this.WriteInProgress = false;
        }

        /// <summary>
        /// A null port is ignored and no read is started.
        /// </summary>
        public override void StartRead(IProtocolHandlerRead port, System.AsyncCallback callback, object state)
        {
            if (port != null)
            {
                // A read started here begins a frame, also on a new connection after one cut short
                this.readState = ReadState.Header;
                // In Header state this returns 3 and starts a new packet list.
                this.blockLengthToRead = this.NextBlockSize();
                this.currentLengthRead = 0;
                this.totalLengthReceived = 0;
                // The buffer only grows: 3 bytes at first, and up to 1024 for a download body.
                if (this.receiveBuffer == null || this.receiveBuffer.Length < this.blockLengthToRead)
                {
                    this.receiveBuffer = new byte[this.blockLengthToRead];
                }
                port.BeginRead(this.receiveBuffer, 0, this.blockLengthToRead, callback, state);
            }
            return;
        }

        public override bool ReadComplete(int bytesRead, IProtocolHandlerRead port, System.AsyncCallback callback, object state)
        {
            bool result = false;
            // A null port is ignored, and no counts change.
            if (port != null)
            {
                this.totalLengthReceived += bytesRead;
                this.currentLengthRead += bytesRead;

                if (blockLengthToRead == currentLengthRead)
                {
                    ProcessData();
                    blockLengthToRead = NextBlockSize();
                    currentLengthRead = 0;

                    // When a frame ends, the state resets to Header and no read is started here:
                    // SerialComms starts the next frame's read with StartRead.
                    if (blockLengthToRead == 0)
                    {
                        result = true;
                        receivedDataLength = totalLengthReceived;
                        // Clearing the outstanding write marks the request as answered, so
                        // ProcessTimer has nothing left to expire.
                        outstandingWrite = null;
                    }
                    else
                    {
                        if (receiveBuffer == null || receiveBuffer.Length < blockLengthToRead)
                        {
                            receiveBuffer = new byte[blockLengthToRead];
                        }
                        port.BeginRead(receiveBuffer, 0, blockLengthToRead, callback, state);
                    }
                }
                else
                {
                    // A partial read asks only for the rest of the block at the current offset;
                    // for example, with 8 of a 20-byte block read, it asks for 12 bytes at offset
                    // 8.
                    port.BeginRead(receiveBuffer, currentLengthRead, blockLengthToRead - currentLengthRead, callback, state);
                }
            }

            return result;
        }
    }
}
