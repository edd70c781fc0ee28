/*
 * Serializable settings holding a single integer port number.
 */
using System;
using Lorrator.Library.DataEntities.Configuration;
using System.Xml.Serialization;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   [Serializable]
   public class LPServiceConfiguration
   {
      public int Port { get; set; }
   }
}
