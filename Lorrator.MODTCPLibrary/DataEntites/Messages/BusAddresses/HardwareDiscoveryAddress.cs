using Lorrator.Library.DataEntities.Messages.BusAddresses;
using System;

namespace Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses
{
   /// <summary>
   /// Adress used with the Message Bus so that the message
   /// is routed to the correct destination. Address identifier
   /// is local to the server.
   /// </summary>
   public class HardwareDiscoveryAddress : Address
   {
      /// <summary>
      /// Fixed value; bus routing matches on it, so it must not change or clash with another
      /// address.
      /// </summary>
      static Guid identifier = new Guid("16FB1049-BD01-414B-B190-995A915AE4F9");

      public static Guid Identifier
      {
         get { return identifier; }
      }

      /// <summary>
      /// The identifier will uniquely identify the address to the system.
      /// </summary>
      public HardwareDiscoveryAddress()
         : base(identifier)
      { }
   }
}
