using Lorrator.Library.DataEntities.Messages.BusAddresses;
using System;

namespace Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses
{
   /// <summary>
   /// Adress used with the Message Bus so that the message
   /// is routed to the correct destination. Address identifier
   /// is local to the server.
   /// </summary>
   public class LPServiceAddress : Address
   {
      /// <summary>
      /// Fixed value; bus routing matches on it, so it must differ from the LP address.
      /// </summary>
      static Guid identifier = new Guid("02C3A727-50E9-4F8B-8804-2E5D38ED79A4");

      public static Guid Identifier
      {
         get { return identifier; }
      }

      /// <summary>
      /// The identifier will uniquely identify the address to the system.
      /// </summary>
      public LPServiceAddress()
         : base(identifier)
      { }
   }
}
