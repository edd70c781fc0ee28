/*
 * Hands out an IDatabaseListener that does not process results itself. Instead it wraps them in
 * bus messages addressed to DatabaseAddress and passes them to the given context switch; each call
 * creates a new proxy.
 */
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.MODTCPLibrary.Proxies;

namespace Lorrator.MODTCPLibrary.Factories
{
   public class DatabaseFactory
   {
      public static IDatabaseListener Listener(IMessageContextSwitch messageContextSwitch)
      {
         return new DatabaseListenerProxy(messageContextSwitch);
      }
   }
}
