/*
 * Serializable pair of a ushort port and a path, with the path marked by comment as local.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Lorrator.Library.DataEntities.Configuration;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class UploadConfiguration
   {
      public ushort Port { get;set; }

      // local
      public string Path { get; set; }
   }
}
