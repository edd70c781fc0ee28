using System;
using System.Linq;

namespace Lorrator.Library.Discovery.Protocols
{
    [Serializable]
    public class NetworkDiscoveryResponseMessage
    {
        /// <summary>
        /// Sent as ASCII followed by a zero byte, with the XML body after it. The receiving handler
        /// switches on this exact text.
        /// </summary>
        public const string PacketStart = "I'm an LPA Server Host";

        /// <summary>
        /// Name of the server machine - for information purposes only.
        /// </summary>
        public string Server { get; set; }
        /// <summary>
        /// The port that the server is listening for status updates.
        /// </summary>
        public ushort StatusPort { get; set; }
        /// <summary>
        /// The IPAddress of the server as viewed from the client.
        /// </summary>
        public string ServerAddress { get; set; }

        /// <summary>
        /// The database server that the LPA Server is connect to.
        /// </summary>
        public string DatabaseServer { get; set; }

        /// <summary>
        /// The name of the database that the LPA Server is connect to.
        /// </summary>
        public string Database { get; set; } 
    }   //  class NetworkDiscoveryResponseMessage
}   //   namespace Lorrator.Library.Discovery.Protocols
