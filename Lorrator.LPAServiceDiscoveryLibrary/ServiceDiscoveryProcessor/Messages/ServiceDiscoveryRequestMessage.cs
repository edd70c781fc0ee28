/*
 * Destination address and port the controller asks to send one discovery request to.
 */
using System.Net;

namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Messages
{
    class ServiceDiscoveryRequestMessage
    {
        public IPAddress Destination { get; set; }
        public ushort Port { get; set; }
    }
}
