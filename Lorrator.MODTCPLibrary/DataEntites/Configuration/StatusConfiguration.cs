/*
 * Holds one ushort port and, unlike its neighbours, carries no Serializable attribute.
 */
using Lorrator.Library.DataEntities.Configuration;
using System.Xml.Serialization;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
    public class StatusConfiguration
    {
       public ushort Port { get; set; }
    }
}
