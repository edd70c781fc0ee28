using Lorrator.Library.DataEntities.Messages.BusAddresses;
using System;

namespace Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses
{
   /// <summary>
   /// Adress used with the Message Bus so that the message
   /// is routed to the correct destination. Address identifier
   /// is local to the server.
   /// </summary>
   public class NetworkDiscoveryAddress : Address
   {
      /// <summary>
      /// Fixed value; bus routing matches on it, so it must not change or clash with another
      /// address.
      /// </summary>
      static Guid identifier = new Guid("F4953411-FCCA-435B-803D-84C6DEDA8EE7");

      public static Guid Identifier
      {
         get { return identifier; }
      }

      /// <summary>
      /// The identifier will uniquely identify the address to the system.
      /// </summary>
      public NetworkDiscoveryAddress()
         : base(identifier)
      { }
   }
}
