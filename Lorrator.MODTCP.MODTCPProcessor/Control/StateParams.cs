/*
 * Bundles the connection, device data and listeners that connection states share. Identifier is
 * the hardware serial number as text, or an empty string when there is no device info or no serial
 * number.
 */
using Lorrator.Library.Hardware;
using Lorrator.Library.Interfaces.Messages.Status;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.Interfaces.Messages;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    internal class StateParams
    {
        public ConnectionInfo ConnectionInfo { get; set; }
        public DeviceInfo DeviceInfo { get; set; }
        public IEventListener EventListener { get; set; }
        public IControlInterface ControlInterface { get; set; }
        public IDatabaseInterface DatabaseInterface { get; set; }
        public IStatusListener StatusListener { get; set; }

        public string Identifier
        {
            get
            {
                if ((DeviceInfo == null) || DeviceInfo.HardwareSerialNumber == null)
                    return string.Empty;

                return this.DeviceInfo.HardwareSerialNumber.ToString();
            }
        }
    }
}
