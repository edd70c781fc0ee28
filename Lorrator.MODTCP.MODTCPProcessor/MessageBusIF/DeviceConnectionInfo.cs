/*
 * Pairs a network device's address details with the TCP client socket used to reach it.
 */
using Lorrator.Library.DataEntities.Configuration;
using TP.Library.Sockets.Connection;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    class DeviceConnectionInfo
    {
        public NetworkDeviceInfo AddressInfo { get; set; }
        public TcpClientSocket ClientSocket { get; set; }
    }
}
