using Lorrator.Library.Hardware;
using System.Net;

namespace Lorrator.LPASimulator.DeviceDiscoveryProcessor.Messages
{
    /// <summary>
    /// The reply to a probe: the simulated devices, in the form of a NetworkDevices.xml list,
    /// which is sent as its XML text.
    /// </summary>
    internal class DeviceDiscoveryResponseMessage
    {
        /// <summary>
        /// The requester, or the broadcast address of its subnet.
        /// </summary>
        public IPAddress Destination { get; set; }

        public IPAddresses Devices { get; set; }
    }
}
