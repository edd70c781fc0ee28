using Lorrator.Library.DataEntities.Messages.Discovery;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Controller;
using Lorrator.LPAStatus.Properties;

namespace Lorrator.LPAStatus.DataModel
{
    /// <summary>
    /// Implements the bits of the data model for the service discovery version of the client. It 
    /// creates the service discovery thread.
    /// </summary>
    public class ServiceDiscoveryDataModel
    {

        /// <summary> The service discovery processor that finds the service to connect to.
        /// </summary>
        public ServiceDiscoveryThread ServiceDiscoveryThread { get; }

        /// <summary>
        /// Listening and transmitting use fixed, different ports, 50006 and 50005; the broadcast
        /// address and network card come from user settings.
        /// </summary>
        internal ServiceDiscoveryDataModel()
        {
            ServiceDiscoveryConfiguration config = new ServiceDiscoveryConfiguration()
            {
                Broadcast = Settings.Default.Broadcast,
                ListenPort = 50006,
                TransmitPort = NetworkDiscoveryRequestMessage.DefaultDiscoveryListenerPort,
                NIC = Settings.Default.NIC
            };
            // The thread is built here but not started by this constructor.
            ServiceDiscoveryThread = new ServiceDiscoveryThread(config);
        }
    }
}
