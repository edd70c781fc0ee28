/*
 * Serializable holder for a path, SQL server and database names, and third-party insert and select
 * texts, with no behavior of its own.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Lorrator.Library.DataEntities.Configuration;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class DatabaseConfiguration
   {
      public string Path { get; set; }
      public string SQLServer { get; set; }
      public string SQLDatabase { get; set; }
      public string ThirdPartyInsert { get; set; }
      public string ThirdPartySelect { get; set; }
   }
}
