namespace Lorrator.LiveUpdateProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.Interfaces.Bus;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;

    /// <summary>
    /// Bus package that hands every message to one LiveUpdateThread, so all live update handling
    /// happens on that single thread.
    /// </summary>
    public class LiveUpdateMessageBusSolder : IMessagePackage
    {
        private LiveUpdateThread thread;

        public LiveUpdateMessageBusSolder(LiveUpdateConfiguration configuration)
        {
            this.thread = new LiveUpdateThread(configuration);
        }

        public int StopPriority
        {
            get { return 0; }
        }

        public void ProcessMessage(GenericMessage message)
        {
            // Only queues the message; routing happens later on the live update thread.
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
