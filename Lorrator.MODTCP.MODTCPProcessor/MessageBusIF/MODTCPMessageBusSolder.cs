/*
 * Hands bus messages to a MODTCPThread built from the configuration: ProcessMessage only queues
 * each message on it. Start and Stop pass through to the thread, and Start also hands it the
 * context switch.
 */
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    public class MODTCPMessageBusSolder : IMessagePackage
    {
        private MODTCPThread thread;

        public MODTCPMessageBusSolder(MODTCPConfiguration configuration)
        {
            this.thread = new MODTCPThread(configuration);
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
            thread.Stop();
        }

        public int StopPriority { get { return 0; } }
    }
}
