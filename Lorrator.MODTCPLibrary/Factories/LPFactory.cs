/*
 * Creates a new ILPListener on each call. Its three callbacks are forwarded as bus messages to
 * LPAddress through the supplied context switch.
 */
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.MODTCPLibrary.Proxies;

namespace Lorrator.MODTCPLibrary.Factories
{
   public class LPFactory
   {
      public static ILPListener Listener(IMessageContextSwitch messageContextSwitch)
      {
         return new LPListenerProxy(messageContextSwitch);
      }

   }
}
