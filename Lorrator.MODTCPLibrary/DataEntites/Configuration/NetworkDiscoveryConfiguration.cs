/*
 * Serializable settings that combine a discovery port, a broadcast flag and an interface name with
 * a status port and the database server and database names.
 */
using System;
using Lorrator.Library.DataEntities.Configuration;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class NetworkDiscoveryConfiguration
   {
      public ushort Port { get; set; }
      public bool Broadcast { get; set; }
      public string NIC { get; set; }

      public ushort StatusPort { get; set; }
      public string DatabaseServer { get; set; }
      public string Database { get; set; }
   }
}
