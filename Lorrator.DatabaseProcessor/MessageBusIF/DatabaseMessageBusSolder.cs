namespace Lorrator.DatabaseProcessor.MessageBusIF
{
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.Interfaces.Bus;

    /// <summary>
    /// Bus package that hands every message to one DatabaseThread, so all database work happens on
    /// that single thread.
    /// </summary>
    public class DatabaseMessageBusSolder : IMessagePackage
    {
        private DatabaseThread thread;

        public DatabaseMessageBusSolder(DatabaseConfiguration configuration)
        {
            this.thread = new DatabaseThread(configuration);
        }

        /// <summary>
        /// Zero is the stop priority reported to the bus.
        /// </summary>
        public int StopPriority
        {
            get { return 0; }
        }

        public void ProcessMessage(GenericMessage message)
        {
            // Only queues the message; routing happens later on the database thread.
            this.thread.Enqueue(message);
        }

        public void Start(IMessageContextSwitch messageContextSwitch)
        {
            this.thread.Start(messageContextSwitch);
        }

        public void Stop()
        {
            this.thread.Stop();
        }
    }
}
