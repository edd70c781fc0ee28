/*
 * Base class for the framing layer that SerialComms drives. Subclasses build reads and writes on
 * the stream they are given and report when these complete. The two flags here tell SerialComms
 * whether a write is still running and whether writes have failed.
 */
using System;
using TP.Library.ProtocolHandlers;

namespace Lorrator.Library.ReadWriteProtocolHandlers
{
    public abstract class ReadWriteProtocolHandler
    {
        public abstract object ReceivedData { get; }

        public abstract int ReceivedDataLength { get; }

        public bool WriteInProgress
        {
            get { return writeInProgress; }
            protected set { writeInProgress = value; }
        }

        public bool WriteError
        {
            get { return writeError; }
            protected set { writeError = value; }
        }

        /// <summary>
        /// Volatile because SerialComms reads it both on the sending thread and on write-completion
        /// task threads.
        /// </summary>
        volatile bool writeInProgress = false;
        bool writeError = false;

        /// <summary>
        /// SerialComms calls this when a connection comes up; until then, a set WriteError makes
        /// Send drop data.
        /// </summary>
        public virtual void ResetWriteError()
        {
            WriteError = false;
            WriteInProgress = false;
        }

        #region IProtocolHandler Members

        public abstract byte[] ProcessTimer();

        public abstract void Write(object data, IProtocolHandlerWrite stream, AsyncCallback callback, object state);

        public abstract void WriteComplete(IProtocolHandlerWrite stream, AsyncCallback callback, object state);

        public abstract void StartRead(IProtocolHandlerRead stream, AsyncCallback callback, object state);

        public abstract bool ReadComplete(int bytesRead, IProtocolHandlerRead stream, AsyncCallback callback, object state);

        #endregion
    }
}
