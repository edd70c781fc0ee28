/*
 * Serializable settings for a device list, a COM port name, an RTU read timeout and a console
 * flag. Path is marked XmlIgnore, so it is never written to XML.
 */
using Lorrator.Library.DataEntities.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class MODTCPConfiguration
   {
      public List<NetworkDeviceInfo> DeviceList { get; set; }
      public string ComPort { get; set; }

      [XmlIgnore]
      public string Path { get; set; }
      public int RTUReadTimeout { get; set; }

      public bool FromConsole { get; set; }
   }
}
