/*
 * Returns a new IMODTCPListener proxy that forwards requests as bus messages addressed to
 * MODTCPAddress through the given context switch.
 */
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.Proxies;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;

namespace Lorrator.MODTCPLibrary.Factories
{
   public class MODTCPFactory
   {
      public static IMODTCPListener Listener(IMessageContextSwitch messageContextSwitch)
      {
         return new MODTCPListenerProxy(messageContextSwitch);
      }
   }
}
