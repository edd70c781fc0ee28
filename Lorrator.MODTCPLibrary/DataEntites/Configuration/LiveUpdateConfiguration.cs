/*
 * Serializable settings holding one ushort port, so its value is limited to 0-65535.
 */
using System;
using System.Xml.Serialization;
using Lorrator.Library.DataEntities.Configuration;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class LiveUpdateConfiguration
   {
      public ushort Port { get; set; }
   }
}
