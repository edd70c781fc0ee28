/*
 * Plugs the status service into the message bus. Each bus message is only queued onto a
 * StatusThread built from the configuration; routing happens later on that thread. Start and Stop
 * pass straight through to it, and Start supplies the context switch the thread uses for its event
 * listener.
 */
namespace Lorrator.StatusProcessor.MessageBusIF
{
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.Library.Interfaces.Bus;

    public class StatusMessageBusSolder : IMessagePackage
    {
        private StatusThread thread;

        public StatusMessageBusSolder(StatusConfiguration configuration)
        {
            this.thread = new StatusThread(configuration);
        }

        public int StopPriority
        {
            get { return 0; }
        }

        public void ProcessMessage(GenericMessage message)
        {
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
