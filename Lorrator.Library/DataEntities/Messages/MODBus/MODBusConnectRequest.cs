/*
 * Asks for a connection to a device, given its IP address, device ID and protocol, whether it was
 * auto-detected, and an optional substitute ID. MODBusDatabaseAvailable is an empty marker
 * message.
 */
using System.Net;
using Lorrator.Library.Interfaces.Devices;

namespace Lorrator.Library.DataEntities.Messages.MODBus
{
    public class MODBusConnectRequest : IDeviceInfo
    {
        public IPAddress EquipmentAddress { get; set; }

        public uint DeviceID { get; set; }

        public DeviceProtocol.ProtocolType Protocol { get; set; }

        public bool AutoDetected { get; set; }

        public uint? SubstituteID { get; set; }
    }

    public class MODBusDatabaseAvailable
    {
    }
}
