/*
 * Routes bus messages by the type of their destination address, with one Visit overload for each
 * address type. Each overload asks Package.BusSolder for the package registered under that address
 * type's static identifier and passes the message on through SendToDestination. Local address
 * types are covered, along with the library's EvtAddress and StatusAddress. The overload for the
 * base Address type only writes a trace line naming the runtime type.
 */
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;

namespace Lorrator.MODTCPLibrary.MessageBus
{
   public class MessageBusRouter : Lorrator.Library.MessageBus.BusRouter
   {
      /// <summary>
      /// Failed to find a matching address, this is an error.
      /// </summary>
      public void Visit(Lorrator.Library.DataEntities.Messages.BusAddresses.Address address, GenericMessage message)
      {
         // Only traces; the message is dropped and no exception is thrown.
         System.Diagnostics.Trace.WriteLine("Message Bus Router with unknown address: "
            + address.GetType().Name);
      }

      public void Visit(MODTCPAddress address, GenericMessage message)
      {
         // BusSolder is given the static identifier rather than the address instance, so every
         // MODTCPAddress reaches the same package.
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.MODTCPAddress.Identifier), message);
      }

      public void Visit(LPAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.LPAddress.Identifier), message);
      }

      public void Visit(LPServiceAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.LPServiceAddress.Identifier), message);
      }

      public void Visit(HardwareDiscoveryAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.HardwareDiscoveryAddress.Identifier), message);
      }

      /// <summary>
      /// EvtAddress and StatusAddress belong to the shared library namespace, hence the full
      /// qualification here and on StatusAddress below.
      /// </summary>
      public void Visit(Lorrator.Library.DataEntities.Messages.BusAddresses.EvtAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(Lorrator.Library.DataEntities.Messages.BusAddresses.EvtAddress.Identifier), message);
      }

      public void Visit(UploadAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.UploadAddress.Identifier), message);
      }

      public void Visit(NetworkDiscoveryAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.NetworkDiscoveryAddress.Identifier), message);
      }

      public void Visit(UploadDiscoveryAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.UploadDiscoveryAddress.Identifier), message);
      }

      public void Visit(DatabaseAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.DatabaseAddress.Identifier), message);
      }

      public void Visit(LiveUpdateAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(DataEntites.Messages.BusAddresses.LiveUpdateAddress.Identifier), message);
      }

      public void Visit(Lorrator.Library.DataEntities.Messages.BusAddresses.StatusAddress address, GenericMessage message)
      {
         SendToDestination(Package.BusSolder(Lorrator.Library.DataEntities.Messages.BusAddresses.StatusAddress.Identifier), message);
      }

      /// <summary>
      /// A null destination is skipped, so the message is dropped without any trace output.
      /// </summary>
      internal void SendToDestination(IMessagePackage destination, GenericMessage message)
      {
         if (destination != null)
         {
            destination.ProcessMessage(message);
         }
      }
   }
}
