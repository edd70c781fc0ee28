/*
 * Holds one settings object per processor of the MODTCP service bus; Configuration.Create fills it
 * and StartProcessors reads it. For several processors a null section or a zero port keeps them
 * off the bus. UploadDiscoveryConfiguration and UploadConfiguration stay null when no upload port
 * is set, and UploadConfiguration also stays null when no usable folder exists.
 */
using System;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;

namespace Lorrator.MODTCPInterfaceServiceLibrary
{
    [Serializable]
    public class MODTCPServiceConfiguration
    {
        public MODTCPLibrary.DataEntites.Configuration.MODTCPConfiguration MODTCPConfiguration { get; set; }

        public DataServiceConfiguration DataServiceConfiguration { get; set; }

        public UploadDiscoveryConfiguration UploadDiscoveryConfiguration { get; set; }

        public NetworkDiscoveryConfiguration NetworkDiscoveryConfiguration { get; set; }

        public StatusConfiguration StatusConfiguration { get; set; }

        public UploadConfiguration UploadConfiguration { get; set; }

        public LPServiceConfiguration LPServiceConfiguration { get; set; }

        public HardwareDiscoveryConfiguration HardwareDiscoveryConfiguration { get; set; }

        public DatabaseConfiguration DatabaseConfiguration { get; set; }

        public LiveUpdateConfiguration LiveUpdateConfiguration { get; set; }

    }
}
