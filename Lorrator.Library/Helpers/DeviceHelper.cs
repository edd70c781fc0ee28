/*
 * Formats and compares IDeviceInfo values using their address, device ID and protocol.
 */
using System;
using Lorrator.Library.Interfaces.Devices;

namespace Lorrator.Library.Helpers
{
    public class DeviceHelper
    {
        public static string ToString(IDeviceInfo deviceInfo)
        {
            return string.Format("{0}/{1}:{2}", deviceInfo.EquipmentAddress, deviceInfo.DeviceID, deviceInfo.Protocol);
        }

        public static bool Equal(IDeviceInfo deviceInfo1, IDeviceInfo deviceInfo2)
        {
            // object.Equals allows null addresses and compares IPAddress values by value. Both
            // arguments must be non-null.
            return deviceInfo1.DeviceID == deviceInfo2.DeviceID && deviceInfo1.Protocol == deviceInfo2.Protocol && object.Equals(deviceInfo1.EquipmentAddress, deviceInfo2.EquipmentAddress);
        }
        
    }
}
