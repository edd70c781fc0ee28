/*
 * Creates a new ILiveUpdateListener proxy on each call. The proxy turns ProcessNewResults calls
 * into LiveUpdateAddress messages and routes them through the supplied switch.
 */
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.MODTCPLibrary.Proxies;

namespace Lorrator.MODTCPLibrary.Factories
{
   public class LiveUpdateFactory
   {
      public static ILiveUpdateListener Listener(IMessageContextSwitch messageContextSwitch)
      {
         return new LiveUpdateListenerProxy(messageContextSwitch);
      }
   }
}
