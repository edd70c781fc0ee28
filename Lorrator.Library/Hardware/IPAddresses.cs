/*
 * XML-backed list of device entries with two behaviour flags; the constructor starts the list
 * empty, so IPAddressList is not null for a new object.
 */
using System.Collections.Generic;
using TP.Library.Helpers;

namespace Lorrator.Library.Hardware
{
    public class IPAddresses
    {
        public bool                     UseAfterDetection { get; set; }
        public bool                     IgnoreList {get;set;}
        public List<IPAddressInfo>      IPAddressList { get; set; }

        public IPAddresses()
        {
            IPAddressList = new List<IPAddressInfo>();
        }

        /// <summary>
        /// Unlike NetworkConfiguration.Read, this adds no existence check and no catch of its own,
        /// and a root of the wrong type gives null.
        /// </summary>
        public static IPAddresses ReadDevices( string filename )
        {
            return XmlHelper.Read( filename, typeof( IPAddresses ) ) as IPAddresses;
        }
    }   //  class IPAddresses
}   //  namespace Lorrator.Library.Hardware
