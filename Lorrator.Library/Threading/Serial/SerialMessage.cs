/*
 * Message types queued by SerialAdapter: a shared empty base class lets one queue carry both data
 * and status messages. Each message keeps the SerialComms it came from, so the consumer knows
 * which port it concerns.
 */
using System;
using Lorrator.Library.Serial;

namespace Lorrator.Library.Threading.Serial
{
    public class SerialMessage
    {
       
    }

    public class DataReadSerialMessage : SerialMessage
    {
        public object ReceivedData { get; private set; }

        public SerialComms Stream { get; private set; }
        public int ReceivedDataLength { get; private set; }

        public DataReadSerialMessage(SerialComms stream, object receivedData, int receivedDataLength)
        {
            Stream = stream;
            ReceivedData = receivedData;
            ReceivedDataLength = receivedDataLength;
        }
    }

    public class StatusSerialMessage : SerialMessage
    {
        public enum SerialStatusType
        {
            WriteFailed,
            ReadFailed,
            ConnectFailed,
            ConnectComplete

        }

        public SerialComms Stream { get; private set; }
        public SerialStatusType Type { get; private set; }
        public string Reason { get; private set; }

        /// <summary>
        /// Leaves Reason empty rather than null.
        /// </summary>
        public StatusSerialMessage(SerialComms stream, SerialStatusType type)
            : this (stream, type, string.Empty)
        {

        }

        public StatusSerialMessage(SerialComms stream, SerialStatusType type, string reason)
        {
            Stream = stream;
            Type = type;
            Reason = reason;
        }

        /// <summary>
        /// Applies the report to the port. A read or write failure becomes Disconnecting, which
        /// makes ChangeState close the port and record Disconnected. ConnectComplete becomes
        /// Connected, which resets sending and starts reading. ConnectFailed keeps the default and
        /// only records Disconnected.
        /// </summary>
        public void UpdateState()
        {
            if (Stream != null)
            {
                SerialComms.ConnectionState state = SerialComms.ConnectionState.Disconnected;

                switch(Type)
                {
                    case SerialStatusType.ReadFailed:
                    case SerialStatusType.WriteFailed:
                        state = SerialComms.ConnectionState.Disconnecting;
                        break;

                    case SerialStatusType.ConnectComplete:
                        state = SerialComms.ConnectionState.Connected;
                        break;
                }

                Stream.ChangeState(state);
            }
        }
    }
}
