using System.Net;

namespace Lorrator.Library.Discovery.Protocols
{
    /// <summary>
    /// Defines the structure of the message sent to a Command Window to trigger 
    /// a Discovery by the Sever.
    /// </summary>
    public class NetworkDiscoveryMessage
    {
        /// <summary>
        /// The byte stream of the UDP payload.
        /// </summary>
        public byte[] Content { get; set; }

        /// <summary>
        /// The UDP port to send the message to.
        /// </summary>
        public ushort Port { get; set; }

        /// <summary>
        /// The destination address to send the message to. If null it will send 
        /// to all addresses.
        /// </summary>
        public IPAddress Destination { get; set; }

    }
}
