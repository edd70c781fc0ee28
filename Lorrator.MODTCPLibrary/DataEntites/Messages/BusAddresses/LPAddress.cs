using Lorrator.Library.DataEntities.Messages.BusAddresses;
using System;

namespace Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses
{
   /// <summary>
   /// Adress used with the Message Bus so that the message
   /// is routed to the correct destination. Address identifier
   /// is local to the server.
   /// </summary>
   public class LPAddress : Address
   {
      /// <summary>
      /// Fixed value; bus routing matches on it, so changing it breaks delivery.
      /// </summary>
      static Guid identifier = new Guid("3002F838-0243-48CD-ACEA-DF69F0386EBF");

      public static Guid Identifier
      {
         get { return identifier; }
      }

      /// <summary>
      /// The identifier will uniquely identify the address to the system.
      /// </summary>
      public LPAddress()
         : base(identifier)
      { }
   }
}
