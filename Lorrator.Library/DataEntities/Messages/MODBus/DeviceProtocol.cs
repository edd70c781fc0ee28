/*
 * Maps each protocol type to a TCP port number and maps a port number back to a protocol.
 */
namespace Lorrator.Library.DataEntities.Messages.MODBus
{
    public class DeviceProtocol
    {
        public enum ProtocolType
        {
            RTU,
            MODBus,
            Simulator,
        }

        /// <summary>
        /// MODBus gets 502, and both RTU and Simulator get 10001.
        /// </summary>
        public static int Port(ProtocolType protocol)
        {
            int port;
            if (protocol == ProtocolType.MODBus)
            {
                port = 502;
            }
            else
            {
                port = 10001;
            }

            return port;
        }

        /// <summary>
        /// Not an exact inverse of Port: any port other than 502, such as 10001 or 8080, maps to
        /// RTU, so Simulator is never returned.
        /// </summary>
        public static ProtocolType PortToProtocol(int port)
        {
            ProtocolType protocol;

            if (port == 502)
            {
                protocol = ProtocolType.MODBus;
            }
            else
            {
                protocol = ProtocolType.RTU;
            }

            return protocol;
        }
    }
}
