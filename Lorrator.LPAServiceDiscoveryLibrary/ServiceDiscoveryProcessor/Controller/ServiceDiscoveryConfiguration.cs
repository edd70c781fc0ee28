/*
 * Settings for discovery: single undirected request or per-interface broadcast, UDP listen and
 * transmit ports, and an optional interface name.
 */
namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Controller
{
    public class ServiceDiscoveryConfiguration
    {
        public bool Broadcast { get; set; }
        public ushort ListenPort { get; set; }
        public ushort TransmitPort { get; set; }
        public string NIC { get; set; }
    }
}
