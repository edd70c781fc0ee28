/*
 * Returns a new IStatusUpdateListener proxy that sends each status collection as a bus message to
 * the library's StatusAddress through the supplied context switch.
 */
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.MODTCPLibrary.Proxies;

namespace Lorrator.MODTCPLibrary.Factories
{
   public class StatusUpdateFactory
   {
      public static IStatusUpdateListener Listener(IMessageContextSwitch messageContextSwitch)
      {
         return new StatusUpdateListenerProxy(messageContextSwitch);
      }
   }
}
