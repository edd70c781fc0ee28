/*
 * Plugs the service library into a message bus as an IMessagePackage. ProcessMessage only queues
 * the message on a ServiceLibraryThread and returns, so handling happens later on that thread.
 * Start hands the bus to the thread and launches its worker, and Stop stops it. Start must come
 * before Stop, because the worker is created in Start.
 */
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;

namespace Lorrator.MODTCPInterfaceServiceLibrary.MessageBusIF
{
    class ServiceLibraryMessageSolder : IMessagePackage
    {
        private delegate void GenericMessageDelegate(GenericMessage message);

        private ServiceLibraryThread thread;

        internal ServiceLibraryMessageSolder(ServiceConfiguration serviceConfiguration)
        {             
            this.thread = new ServiceLibraryThread(serviceConfiguration);
        }

        /// <summary>
        /// Process incoming message
        /// </summary>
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

        public int StopPriority
        {
            get { return 0; }
        }
    }
}
