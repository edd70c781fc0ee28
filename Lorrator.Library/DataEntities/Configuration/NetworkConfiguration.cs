/*
 * Loads the saved list of network devices from an XML file by deserialising a whole
 * NetworkConfiguration, with its DeviceList of NetworkDeviceInfo entries, through XmlHelper.Read.
 * Read returns null instead of throwing when the name is null or empty, when the file does not
 * exist, or when reading fails, and it writes a failure's message to Trace.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using Lorrator.Library.Interfaces.Devices;
using Lorrator.Library.Hardware;
using TP.Library.Helpers;

namespace Lorrator.Library.DataEntities.Configuration
{
    [Serializable]
    public class NetworkConfiguration
    {
        public List<NetworkDeviceInfo> DeviceList{get;set;}

        public static NetworkConfiguration Read( string filename )
        {
            NetworkConfiguration networkConfiguration = null;

            if( !string.IsNullOrEmpty( filename ) )
            {
                try
                {
                    if( File.Exists( filename ) )
                    {
                        // The as cast gives null if the XML deserialises to some other type.
                        networkConfiguration = XmlHelper.Read( filename, typeof( NetworkConfiguration ) ) as NetworkConfiguration;
                    }
                }
                catch ( Exception ex )
                {
                    Trace.WriteLine( ex.Message ) ;
                }
            }
            return networkConfiguration;
        }   //  static NetworkConfiguration Read( string filename )
    }   //  class NetworkConfiguration
}   //  namespace Lorrator.Library.DataEntities.Configuration
