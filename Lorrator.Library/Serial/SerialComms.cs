/*
 * Runs one serial port for a caller that implements ISerialIF, while a ReadWriteProtocolHandler
 * does the message framing. Connect opens the port and reports success or failure to CallerIF;
 * reading starts only through StartProcessing, normally from ChangeState(Connected). Sends go into
 * a queue guarded by sendMutex: a write starts only when the handler has none in progress, and
 * each write completion starts the next queued item, so only one chain of writes runs at a time.
 * Completions arrive on task threads through static callbacks, which check the SerialState passed
 * with the operation; Close marks that state as shutting down.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;
using TP.Library.Lang;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using TP.Library.Threading;
using System.IO;
using Lorrator.Library.ReadWriteProtocolHandlers;

namespace Lorrator.Library.Serial
{
    public class SerialComms
    {
        private const string AlreadyConnected = "Already Connected";

        /// <summary>
        /// Also serves as DataCallback; set it before Connect so that connect results are reported.
        /// </summary>
        public ISerialIF CallerIF { get; set; }
        private ThreadQueue<object> writeQueue;
        protected internal ISerialDataCallbackIF DataCallback { get { return CallerIF; } }
        public ReadWriteProtocolHandler ProtocolHandler { get; set; }
        private SerialWrapper streamWrapper = new SerialWrapper();
        /// <summary>
        /// Passed as the state of every read and write, and replaced by Connect, so each
        /// connection's callbacks check their own ShuttingDown flag.
        /// </summary>
        private SerialState<SerialComms> streamState;
        /// <summary>
        /// Created once in the constructor and reused for every operation.
        /// </summary>
        private AsyncCallback writeCallback;
        private AsyncCallback readCallback;
        /// <summary>
        /// Guards the write queue together with the decision to start a write; each WaitOne and its
        /// ReleaseMutex run on the same thread, as a Mutex requires.
        /// </summary>
        private Mutex sendMutex = new Mutex();
        /// <summary>
        /// Reset when a chain of writes starts and set when the queue runs empty, so Close can wait
        /// for pending sends; it starts set because nothing is being sent yet.
        /// </summary>
        private ManualResetEvent canSendEvent = new ManualResetEvent(true);
        /// <summary>
        /// When true, write completions that arrive after Close still run WriteCallback; when
        /// false, they are ignored.
        /// </summary>
        private volatile bool clearSendQueueOnShutdown = false;
        public enum ConnectionState
        {
            Disconnected,
            Disconnecting,
            Connected,
            DoesNotExist,
        }

        public delegate void SerialCommsDelegate(SerialComms serialComms);

        public delegate void SerialCommsReasonDelegate(SerialComms serialComms, string reason);

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialComms"/> class.
        /// </summary>
        public SerialComms( TP.Library.Threading.ILostQueueItems lostQueueItems = null)
        {
            // Create queue
            if (lostQueueItems != null)
            {
                this.writeQueue = new ThreadQueue<object>(string.Empty, lostQueueItems);
            }
            else
            {
                this.writeQueue = new ThreadQueue<object>();
            }

            // Create state object for read operation
            this.streamState = new SerialState<SerialComms>() { Stream = this, ShuttingDown = false };

            writeCallback = new AsyncCallback(WriteCallback_Static);
            readCallback = new AsyncCallback(ReadCallback_Static);
        }

        /// <summary>
        /// Set to Connected by a successful Connect and by ChangeState, and to Disconnected by
        /// Disconnect; Close leaves it unchanged.
        /// </summary>
        private ConnectionState connectionState;

        protected SerialState<SerialComms> StreamState
        {
            get
            {
                return streamState;
            }
        }

        public ConnectionState State
        {
            get
            {
                return this.connectionState;
            }
        }

        private SerialPort serialPort;

        /// <summary>
        /// Uses 8 data bits, and the port's default stop bits when stopbits is null. Throws
        /// LangException while a port is still held; Close or a failed Connect releases it. The
        /// result goes to CallerIF as ConnectFailed with the exception message, or as
        /// ConnectComplete; reading does not start here.
        /// </summary>
        public void Connect(string comPort, int baudrate, Parity parity, StopBits? stopbits = null)
        {
            if (this.serialPort != null)
            {
                throw new LangException(AlreadyConnected);
            }

            // Setup startup state: a new one, so a read or write still pending from the last
            // connection stays shut down and never completes into this one
            this.streamState = new SerialState<SerialComms>() { Stream = this, ShuttingDown = false };
            Exception connectException = null;

            try
            {
                if (!stopbits.HasValue)
                {
                    this.serialPort = new SerialPort(comPort, baudrate, parity, 8);
                }
                else
                {
                    this.serialPort = new SerialPort(comPort, baudrate, parity, 8, stopbits.Value);
                }
            }
            catch (Exception error)
            {
                Trace.WriteLine("error creating comport: " + error.Message);
                connectException = error;
            }

            // Establish the connection
            if (this.serialPort != null)
            {
                try
                {
                    // Mono's Close does not end a pending read, which would then read the reopened
                    // port; with a timeout it ends before a reconnect (1 s after a close) opens it
                    this.serialPort.ReadTimeout = 500;
                    this.serialPort.Open();
                    this.streamWrapper.ActualStream = this.serialPort.BaseStream;
                }
                catch (Exception error)
                {
                    Trace.WriteLine("Error opening com port: " + error.Message);
                    connectException = error;
                }
            }

            // Process results
            if (connectException != null)
            {
                // Close also sets ShuttingDown on the new state, so nothing runs on this failed
                // connection, and it nulls serialPort so Connect can be called again.
                Close();
                if (CallerIF != null)
                {
                    CallerIF.ConnectFailed(this, connectException.Message);
                }
            }
            else
            {
                connectionState = ConnectionState.Connected;
                if (CallerIF != null)
                {
                    CallerIF.ConnectComplete(this);
                }
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // Waits 0 ms, so pending writes are not waited for.
            Close(false, 0);
        }

        /// <summary>
        /// Closes the specified clear send queue.
        /// </summary>
        /// <param name="clearSendQueue">if set to <c>true</c> [clear send queue].</param>
        /// <param name="timeout">Timeout is the max time you want to wait before aborting operations</param>
        public void Close(bool clearSendQueue, int timeout)
        {
            // Read by write completions that arrive after this call.
            this.clearSendQueueOnShutdown = clearSendQueue;

            // Stop async callbacks
            streamState.ShuttingDown = true;

            // timeout is in milliseconds; the wait ends early once the write queue has drained,
            // and the port closes either way.
            if (serialPort != null)
            {
                // Wait for active sends to complete (or abort) before closing the port
                canSendEvent.WaitOne(timeout);

                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                serialPort.Dispose();
                // Queued data that has not been written yet is dropped.
                writeQueue.Clear();
                // Clearing the field lets Connect run again.
                serialPort = null;
            }
        }

        /// <summary>
        /// Starts the first read; ReadCallback starts the ones after it. Does nothing after Close
        /// or while ProtocolHandler is null, and a failure is reported through ReadFailed.
        /// </summary>
        public void StartProcessing()
        {
            try
            {
                if (!streamState.ShuttingDown)
                {
                    if (ProtocolHandler != null)
                    {
                        ProtocolHandler.StartRead(this.streamWrapper, readCallback, streamState);
                    }
                }
            }
            catch (Exception connError)
            {
                Trace.WriteLine("Error in StartProcessing : " + connError.Message);
                if (DataCallback != null)
                {
                    DataCallback.ReadFailed(this, connError.Message);
                }
            }
        }

        /// <summary>
        /// Data is dropped without notice after Close, when there is no ProtocolHandler, or while
        /// WriteError is set. Example: Send(A) while idle writes A at once; Send(B) while A is
        /// still being written only queues B, and A's completion then starts B.
        /// </summary>
        public void Send(object data)
        {
            if (!streamState.ShuttingDown)
            {
                if (ProtocolHandler != null)
                {
                    if (!ProtocolHandler.WriteError)
                    {
                        this.sendMutex.WaitOne();
                        this.writeQueue.Enqueue(data);

                        Exception sendError = null;

                        // The mutex is held here, so WriteCallback cannot be between finishing one
                        // write and picking the next.
                        if (!ProtocolHandler.WriteInProgress)
                        {
                            // The chain now has work, so Close must wait until WriteCallback finds
                            // the queue empty.
                            canSendEvent.Reset();

                            try
                            {
                                object newData = this.writeQueue.Dequeue();
                                ProtocolHandler.Write(newData, this.streamWrapper, this.writeCallback, this.streamState);
                            }
                            catch (Exception error)
                            {
                                sendError = error;
                            }
                        }

                        // Released before WriteFailed is called, so that callback runs without the
                        // lock held.
                        this.sendMutex.ReleaseMutex();

                        if (sendError != null)
                        {
                            if (DataCallback != null)
                            {
                                DataCallback.WriteFailed(this, sendError.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends whatever the handler produces on a timer tick, and nothing when it returns null;
        /// this write bypasses the queue, the send mutex and the in-progress check.
        /// </summary>
        public void ProcessTimer()
        {
            if (ProtocolHandler != null)
            {
                byte[] writeData = ProtocolHandler.ProcessTimer();
                if (writeData != null)
                {
                    try
                    {
                        ProtocolHandler.Write(writeData, this.streamWrapper, this.writeCallback, this.streamState);
                    }
                    catch (Exception error)
                    {
                        if (DataCallback != null)
                        {
                            DataCallback.WriteFailed(this, error.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Close, this leaves ShuttingDown unset, does not dispose the port or clear the
        /// queue, and records Disconnected.
        /// </summary>
        public void Disconnect()
        {
            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                serialPort = null;
            }
            this.connectionState = ConnectionState.Disconnected;
        }

        /// <summary>
        /// Disconnecting runs Disconnect and is recorded as Disconnected; Connected clears the
        /// queue and any write error, then starts reading; any other value is only recorded.
        /// StatusSerialMessage.UpdateState calls this with the state that matches each report.
        /// </summary>
        public void ChangeState(ConnectionState newConnectionState)
        {
            switch (newConnectionState)
            {
                case ConnectionState.Disconnecting:
                    Disconnect();
                    newConnectionState = ConnectionState.Disconnected;
                    break;

                case ConnectionState.Connected:
                    ResetTransmit();
                    StartProcessing();
                    break;
            }

            this.connectionState = newConnectionState;
        }

        /// <summary>
        /// Clearing under the mutex keeps this from racing a Send or a write completion.
        /// </summary>
        protected void ResetTransmit()
        {
            this.sendMutex.WaitOne();
            this.writeQueue.Clear();
            this.sendMutex.ReleaseMutex();

            if (ProtocolHandler != null)
            {
                // Reset servers having write issues
                ProtocolHandler.ResetWriteError();
            }
        }

        /// <summary>
        /// AsyncState is the SerialState given to the write, so a completion from an earlier
        /// connection checks that connection's flag, not the current one.
        /// </summary>
        private static void WriteCallback_Static(IAsyncResult ar)
        {
            SerialState<SerialComms> state = ar.AsyncState as SerialState<SerialComms>;

            if (!state.ShuttingDown)
            {
                state.Stream.WriteCallback(ar);
            }
            else
            {
                // Allow write if option to clear queue is false or flush the queue if option is true
                if (state.Stream.clearSendQueueOnShutdown)
                {
                    state.Stream.WriteCallback(ar);
                }
            }
        }

        private void WriteCallback(IAsyncResult ar)
        {
            // True only while this thread owns the mutex, so the catch releases it only in that
            // case.
            bool releaseMutex = false;

            try
            {
                // End Write
                SerialWrapper.End(ar);

                // Lock sends while checking the queue
                sendMutex.WaitOne();
                releaseMutex = true;

                // This has to be inside the mutex to avoid a race condition
                // Cleanup protocol handler write or completition status
                ProtocolHandler.WriteComplete(this.streamWrapper, this.writeCallback, streamState);

                // If not sending the next one, get the next in the queue
                if (!ProtocolHandler.WriteInProgress)
                {
                    // Get next message in write queue
                    object messageData = writeQueue.Dequeue();
                    // A null from Dequeue is taken to mean the queue is empty.
                    if (messageData != null)
                    {
                        // Move to next message in the queue to send
                        ProtocolHandler.Write(messageData, this.streamWrapper, writeCallback, streamState);
                    }
                    else
                    {
                        // Queue is empty, so we can now shutdown
                        canSendEvent.Set();
                    }
                }

                // Release the mutex
                releaseMutex = false;
                sendMutex.ReleaseMutex();
            }
            catch (Exception exp)
            {
                // Release the mutex
                if (releaseMutex)
                {
                    sendMutex.ReleaseMutex();
                }

                // Post failed status needed
                if (DataCallback != null)
                {
                    // After a failure the chain stops and canSendEvent stays reset, so a later
                    // Close waits for its full timeout.
                    DataCallback.WriteFailed(this, exp.Message);
                }
            }
        }

        /// <summary>
        /// Completions that arrive after Close are dropped, so no further read is started.
        /// </summary>
        private static void ReadCallback_Static(IAsyncResult ar)
        {
            SerialState<SerialComms> state = ar.AsyncState as SerialState<SerialComms>;
            if (!state.ShuttingDown)
            {
                state.Stream.ReadCallback(ar);
            }
        }

        /// <summary>
        /// A true result from ReadComplete means a message is ready: it goes to DataRead, and the
        /// next read is queued. On false nothing more is started here; the handler was given the
        /// stream, callback and state. A failure ends the read loop and is reported through
        /// ReadFailed.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                // End Read
                int bytesRead = SerialWrapper.End(ar);

                // Validate read and see if call back is needed
                if (this.ProtocolHandler.ReadComplete(bytesRead, this.streamWrapper, this.readCallback, this.streamState))
                {
                    if (DataCallback != null)
                    {
                        // Send callback the read string
                        this.DataCallback.DataRead(this, ProtocolHandler.ReceivedData, ProtocolHandler.ReceivedDataLength);
                    }

                    // Queue next read
                    this.ProtocolHandler.StartRead(this.streamWrapper, this.readCallback, this.streamState);
                }
            }
            catch (Exception exp)
            {
                if (DataCallback != null)
                {
                    DataCallback.ReadFailed(this, exp.Message);
                }
            }
        }
    }

    /// <summary>
    /// Reads and writes run as tasks of their own: a stream's default BeginRead/BeginWrite (Mono's
    /// serial stream has no others) run one operation at a time, so a pending read would hold back
    /// every write. A read that times out (the port's ReadTimeout) completes with no bytes, and the
    /// protocol handler reads on.
    /// </summary>
    internal class SerialWrapper : IProtocolHandlerRead, IProtocolHandlerWrite
    {
        /// <summary>
        /// Set by Connect after the port opens; each operation captures the stream that is in place
        /// when it begins.
        /// </summary>
        internal Stream ActualStream { get; set; }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            Stream stream = ActualStream;
            // The write runs as a task whose result is size.
            return Begin(Task.Factory.StartNew(s => { stream.Write(buffer, offset, size); return size; }, state), callback);
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            Stream stream = ActualStream;
            // LongRunning asks for a dedicated thread, since the read blocks for up to the port's
            // ReadTimeout; a timeout yields 0 bytes instead of a fault.
            return Begin(Task.Factory.StartNew(s => { try { return stream.Read(buffer, offset, size); } catch (TimeoutException) { return 0; } }, state, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default), callback);
        }

        private static IAsyncResult Begin(Task<int> operation, AsyncCallback callback)
        {
            // The continuation runs whether the task succeeded or faulted; the task itself is the
            // IAsyncResult, and its AsyncState is the state passed to StartNew.
            operation.ContinueWith(done => callback(done));
            return operation;
        }

        /// <summary>
        /// The bytes read or written; throws what the operation threw.
        /// </summary>
        internal static int End(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }
    }
}
