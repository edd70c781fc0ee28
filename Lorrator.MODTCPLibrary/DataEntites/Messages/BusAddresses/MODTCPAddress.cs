using Lorrator.Library.DataEntities.Messages.BusAddresses;
using System;

namespace Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses
{
   /// <summary>
   /// Adress used with the Message Bus so that the message
   /// is routed to the correct destination. Address identifier
   /// is local to the server.
   /// </summary>
   public class MODTCPAddress : Address
   {
      /// <summary>
      /// Fixed value; bus routing matches on it, so changing it breaks delivery.
      /// </summary>
      static Guid identifier = new Guid("62CED80A-1B29-455A-909B-C6EDE50E0C7C");

      public static Guid Identifier
      {
         get { return identifier; }
      }

      /// <summary>
      /// The identifier will uniquely identify the address to the system.
      /// </summary>
      public MODTCPAddress()
         : base(identifier)
      { }
   }
}
