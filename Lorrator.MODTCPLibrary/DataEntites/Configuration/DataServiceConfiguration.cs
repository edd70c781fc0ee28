/*
 * Plain settings object whose IPAddress, Port, EquipmentID and DriverVersion take part in XML
 * serialization. DisplayResponse and FolderScan are excluded by XmlIgnore and exist only at run
 * time.
 */
using System;
using System.Xml.Serialization;
using Lorrator.Library.DataEntities.Configuration;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class DataServiceConfiguration
   {
      public string IPAddress { get; set; }
      public int Port { get; set; }
      public Guid EquipmentID { get; set; }
      public int DriverVersion { get; set; }

      [XmlIgnore]
      public bool DisplayResponse { get; set; }
      [XmlIgnore]
      public string FolderScan { get; set; }

   }
}
