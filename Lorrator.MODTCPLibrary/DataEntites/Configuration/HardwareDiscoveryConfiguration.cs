/*
 * Serializable settings that pair transmit and receive port numbers with a network interface name.
 */
using System;
using Lorrator.Library.DataEntities.Configuration;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class HardwareDiscoveryConfiguration
   {
      public int TransmitPort { get; set; }
      public int ReceivePort { get; set; }
      public string NIC { get; set; }
   }
}
