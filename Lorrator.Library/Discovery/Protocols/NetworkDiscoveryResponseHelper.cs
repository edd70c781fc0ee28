/*
 * Turns a discovery response into the endpoint of the server's status port by parsing
 * ServerAddress as an IP address and pairing it with StatusPort. IPAddress.Parse throws on text
 * that is not an IP address.
 */
using System.Net;

namespace Lorrator.Library.Discovery.Protocols
{
    public class NetworkDiscoveryResponseHelper
    {
        public static IPEndPoint Server(NetworkDiscoveryResponseMessage payload)
        {
            IPAddress address = IPAddress.Parse(payload.ServerAddress);
            return new IPEndPoint(address, payload.StatusPort);

        }
    }   //  class NetworkDiscoveryResponseHelper
}   //  namespace Lorrator.Library.Discovery.Protocols
