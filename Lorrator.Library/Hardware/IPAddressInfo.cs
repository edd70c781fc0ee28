/*
 * Holds one configured device entry of an IPAddresses list: its ConnectionInfo, MAC address,
 * machine ID and optional substitute ID, node number, reference, and an ignore flag. Detected and
 * its text form exist only at run time and are excluded from XML.
 */
using System.Xml.Serialization;

namespace Lorrator.Library.Hardware
{
    public class IPAddressInfo
    {
        public bool                     Ignore { get; set; }
        public ConnectionInfo           Hardware { get; set; }
        public string                   MACAddress { get; set; }
        public uint                     MachineID { get; set; }
        public uint?                    SubstituteID { get; set; }
        public int                      NodeNumber { get; set; }
        public string                   Reference { get; set; }

        [XmlIgnore]
        public bool Detected { get; set; }

        [XmlIgnore]
        public string DetectedString { get { return Detected.ToString(); } }

        /// <summary>
        /// Throws NullReferenceException if Hardware has not been set.
        /// </summary>
        public override string ToString()
        {
            return Hardware.Address;
        }
    }   //  class IPAddressInfo
}   //  namespace Lorrator.Library.Hardware
