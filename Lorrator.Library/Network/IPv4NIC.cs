/*
 * Plain holder for one network interface's IPv4 details and a Wi-Fi flag; nothing here computes or
 * checks the addresses.
 */
using System.Net;

namespace Lorrator.Library.Network
{
    /// <summary>
    /// Wrapper class to simplify NIC details
    /// </summary>
    public class IPv4NIC
    {
        public string Name { get; set; }
        public IPAddress Address { get; set; }
        public IPAddress SubnetMask { get; set; }
        public IPAddress BroadcastAddress { get; set; }
        public IPAddress SubnetAddress { get; set; }
        public bool WIFI { get; set; }
    }
}
