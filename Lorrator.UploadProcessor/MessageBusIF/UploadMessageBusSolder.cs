namespace Lorrator.UploadProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.Interfaces.Bus;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;

    /// <summary>
    /// Bus package that hands every message to one UploadThread, so all upload handling
    /// happens on that single thread.
    /// </summary>
    public class UploadMessageBusSolder : IMessagePackage
    {
        private UploadThread thread;

        public UploadMessageBusSolder(UploadConfiguration configuration)
        {
            this.thread = new UploadThread(configuration);
        }

        public int StopPriority
        {
            get { return 0; }
        }

        public void ProcessMessage(GenericMessage message)
        {
            // Only queues the message; routing happens later on the upload thread.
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
