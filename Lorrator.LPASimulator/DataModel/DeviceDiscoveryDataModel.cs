/*
 * Builds one shared discovery thread when the type initialises. It is set to broadcast, listen on
 * port 30718 and reply to port 28672.
 */
using Lorrator.LPASimulator.DeviceDiscoveryProcessor;
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Controller;

namespace Lorrator.LPASimulator.DataModel
{
    public class DeviceDiscoveryDataModel
    {
        public DeviceDiscoveryThread DeviceDiscoveryThread { get; }

        private static DeviceDiscoveryDataModel instance = new DeviceDiscoveryDataModel();

        public static DeviceDiscoveryDataModel Instance { get { return instance; } }

        internal DeviceDiscoveryDataModel()
        {
            // These values are fixed here and are the only configuration the discovery thread
            // receives.
            DeviceDiscoveryConfiguration config = new DeviceDiscoveryConfiguration()
            {
                Broadcast = true,
                ListenPort = 30718,
                ReplyPort = 28672
            };

            DeviceDiscoveryThread = new DeviceDiscoveryThread(config);
        }
    }
}
