using System.Net;

namespace Lorrator.LPASimulator.DeviceDiscoveryProcessor.Messages
{
    /// <summary>
    /// A discovery probe: any datagram on the listen port, with its sender.
    /// </summary>
    internal class DeviceDiscoveryRequestMessage
    {
        public IPEndPoint RemoteEndPoint { get; set; }
    }
}
