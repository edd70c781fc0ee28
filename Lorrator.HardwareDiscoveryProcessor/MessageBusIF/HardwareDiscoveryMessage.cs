using Lorrator.Library.Discovery.Protocols;
using System.Net;

namespace Lorrator.HardwareDiscoveryProcessor.MessageBusIF
{
    /// <summary>
    /// One discovery packet: its bytes, the UDP port it goes to, and the broadcast address it goes
    /// to (null for the limited broadcast address).
    /// </summary>
    public class HardwareDiscoveryMessage : NetworkDiscoveryMessage
    {
        public IPAddress Broadcast
        {
            get { return Destination; }
            set { Destination = value; }
        }
    }
}
