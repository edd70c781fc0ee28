/*
 * Implements ISerialIF by turning each SerialComms callback into a message on a shared
 * ThreadQueue. The caller then handles reads and status changes on the thread that drains the
 * queue, not on serial task threads. Received data becomes a DataReadSerialMessage; connect
 * results and read or write failures become StatusSerialMessage values, whose UpdateState applies
 * them to the SerialComms.
 */
using TP.Library.Threading;
using Lorrator.Library.Serial;

namespace Lorrator.Library.Threading.Serial
{
    public class SerialAdapter : ISerialIF
    {
        protected ThreadQueue<SerialMessage> NotificationQueue { get; private set; }

        public SerialAdapter(ThreadQueue<SerialMessage> notificationQueue)
        {
            NotificationQueue = notificationQueue;
        }

        public void DataRead(SerialComms stream, object receivedData, int receivedDataLength)
        {
            NotificationQueue.Enqueue(new DataReadSerialMessage(stream, receivedData, receivedDataLength));
        }

        public void ReadFailed(SerialComms stream, string reason)
        {
            NotificationQueue.Enqueue(new StatusSerialMessage(stream, StatusSerialMessage.SerialStatusType.ReadFailed, reason));
        }

        public void WriteFailed(SerialComms stream, string reason)
        {
            NotificationQueue.Enqueue(new StatusSerialMessage(stream, StatusSerialMessage.SerialStatusType.WriteFailed, reason));
        }

        public void ConnectFailed(SerialComms stream, string reason)
        {
            NotificationQueue.Enqueue(new StatusSerialMessage(stream, StatusSerialMessage.SerialStatusType.ConnectFailed, reason));
        }

        /// <summary>
        /// No reason is given, so it is empty.
        /// </summary>
        public void ConnectComplete(SerialComms stream)
        {
            NotificationQueue.Enqueue(new StatusSerialMessage(stream, StatusSerialMessage.SerialStatusType.ConnectComplete));
        }
    }
}
