using Lorrator.Library.DataEntities.Messages.BusAddresses;
using System;

namespace Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses
{
   /// <summary>
   /// Adress used with the Message Bus so that the message
   /// is routed to the correct destination. Address identifier
   /// is local to the server.
   /// </summary>
   public class DatabaseAddress : Address
   {
      /// <summary>
      /// Fixed value; bus routing matches on it, so changing it breaks delivery to this
      /// destination.
      /// </summary>
      static Guid identifier = new Guid("E2F3DA51-0594-43C6-9404-AB01CC7A6825");

      public static Guid Identifier
      {
         get { return identifier; }
      }

      /// <summary>
      /// The identifier will uniquely identify the address to the system.
      /// </summary>
      public DatabaseAddress()
         : base(identifier)
      { }
   }
}
