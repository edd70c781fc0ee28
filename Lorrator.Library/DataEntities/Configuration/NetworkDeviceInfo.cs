/*
 * Pairs a device's ConnectionInfo with an arbitrary UserData object, forming one entry of
 * NetworkConfiguration.DeviceList.
 */
using System;
using Lorrator.Library.Hardware;
using System.Xml.Serialization;

namespace Lorrator.Library.DataEntities.Configuration
{
    [Serializable]
    public class NetworkDeviceInfo
    {
        public ConnectionInfo Connection { get; set; }
        
        public object UserData { get; set; }
    }   //  class NetworkDeviceInfo
}   //  namespace Lorrator.Library.DataEntities.Configuration
