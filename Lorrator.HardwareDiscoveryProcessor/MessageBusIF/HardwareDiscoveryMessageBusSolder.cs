using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;

namespace Lorrator.HardwareDiscoveryProcessor.MessageBusIF
{
    /// <summary>
    /// Adapts the hardware discovery thread to the message bus package interface. All work is
    /// handed to HardwareDiscoveryThread.
    /// </summary>
    public class HardwareDiscoveryMessageBusSolder : IMessagePackage
    {
        private HardwareDiscoveryThread thread = null;

        public HardwareDiscoveryMessageBusSolder(HardwareDiscoveryConfiguration configuration)
        {
            thread = new HardwareDiscoveryThread(configuration);
        }

        #region IMessagePackage Members

        public void ProcessMessage(GenericMessage message)
        {
            // This only queues the message; routing happens later on the discovery thread.
            thread.Enqueue(message);
        }

        public void Start(IMessageContextSwitch messageContextSwitch)
        {
            thread.Start(messageContextSwitch);
        }

        public void Stop()
        {
            thread.Stop();
        }

        public int StopPriority
        {
            get { return 0; }
        }

        #endregion
    }
}
