/*
 * Identifies a device by its address text, device ID, protocol and read timeout. Setting Address
 * also derives EquipmentAddress, which the XML serialiser skips. Because deserialisation assigns
 * Address through its setter, EquipmentAddress is rebuilt on load, and it stays null until Address
 * is first set.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Lorrator.Library.Hardware
{
    public class ConnectionInfo : Interfaces.Devices.IDeviceInfo
    {
        private string address;
        public string Address 
        { 
            get 
            {
                return address;
            }

            set
            {
                address = value;

                IPAddress ipAddress;
                if( IPAddress.TryParse( value, out ipAddress ) )
                {
                    EquipmentAddress = ipAddress;
                }
                else
                {
                    EquipmentAddress = InvalidIPAddress;
                }
            }
        }   //  String address
        /// <summary>
        /// Field initialisers run before any property is assigned, so this value is ready the first
        /// time Address is set.
        /// </summary>
        private readonly IPAddress InvalidIPAddress = IPAddress.Parse("0.0.0.0");

        /// <summary>
        /// Derived from Address, so it is not read from or written to XML.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IPAddress EquipmentAddress { get; private set; }

        public uint DeviceID { get; set; }

        public DataEntities.Messages.MODBus.DeviceProtocol.ProtocolType Protocol { get; set; }

        public int ReadTimeout { get; set; }
    }   //  class ConnectionInfo
}   //  namespace Lorrator.Library.Hardware
