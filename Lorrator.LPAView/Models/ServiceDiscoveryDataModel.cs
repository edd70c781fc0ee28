/*
 * Builds the settings for service discovery and the worker thread that uses them; the model
 * creates one ServiceDiscoveryThread when it is constructed and keeps it for its lifetime.
 */
using Lorrator.Library.DataEntities.Messages.Discovery;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Controller;
using Lorrator.LPAView.Properties;

namespace Lorrator.LPAView.Models
{
    public class ServiceDiscoveryDataModel
    {
        /// <summary>
        /// Internal, so only code in this assembly can create the model.
        /// </summary>
        internal ServiceDiscoveryDataModel()
        {
            // Both ports are fixed here. Only the broadcast address and network card come from
            // application settings.
            ServiceDiscoveryConfiguration configuration = new ServiceDiscoveryConfiguration
            {
                Broadcast = Settings.Default.Broadcast,
                ListenPort = 50007,
                TransmitPort = NetworkDiscoveryRequestMessage.DefaultDiscoveryListenerPort,
                NIC = Settings.Default.NIC
            };

            ServiceDiscoveryThread = new ServiceDiscoveryThread(configuration);
        }

        /// <summary>
        /// Get-only, so the thread assigned in the constructor cannot be replaced.
        /// </summary>
        public ServiceDiscoveryThread ServiceDiscoveryThread { get; }
    }
}
