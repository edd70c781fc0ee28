using Lorrator.Library.DataEntities.Messages.BusAddresses;
using System;

namespace Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses
{
   /// <summary>
   /// Adress used with the Message Bus so that the message
   /// is routed to the correct destination. Address identifier
   /// is local to the server.
   /// </summary>
   public class UploadAddress : Address
   {
      /// <summary>
      /// Fixed value; bus routing matches on it, so changing it breaks delivery.
      /// </summary>
      static Guid identifier = new Guid("E8A05573-1439-4AF9-986A-F3D6C7254DBF");

      public static Guid Identifier
      {
         get { return identifier; }
      }

      /// <summary>
      /// The identifier will uniquely identify the address to the system.
      /// </summary>
      public UploadAddress()
         : base(identifier)
      { }
   }
}
