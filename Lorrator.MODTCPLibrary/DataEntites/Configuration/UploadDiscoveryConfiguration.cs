/*
 * Serializable settings holding a port, a broadcast flag and a network interface name.
 */
using System;
using Lorrator.Library.DataEntities.Configuration;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class UploadDiscoveryConfiguration
   {
      public ushort Port { get; set; }
      public bool Broadcast { get; set; }
      public string NIC { get; set; }
   }
}
