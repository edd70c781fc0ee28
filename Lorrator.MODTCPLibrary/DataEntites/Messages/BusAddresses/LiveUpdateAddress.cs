using Lorrator.Library.DataEntities.Messages.BusAddresses;
using System;

namespace Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses
{
   /// <summary>
   /// Adress used with the Message Bus so that the message
   /// is routed to the correct destination. Address identifier
   /// is local to the server.
   /// </summary>
   public class LiveUpdateAddress : Address
   {
      /// <summary>
      /// Fixed value; bus routing matches on it, so it must stay distinct from the database
      /// address.
      /// </summary>
      static Guid identifier = new Guid("E9D3F49C-62CA-447E-AB8E-56A7D0E8EB00");

      public static Guid Identifier
      {
         get { return identifier; }
      }

      /// <summary>
      /// The identifier will uniquely identify the address to the system.
      /// </summary>
      public LiveUpdateAddress()
         : base(identifier)
      { }
   }
}
