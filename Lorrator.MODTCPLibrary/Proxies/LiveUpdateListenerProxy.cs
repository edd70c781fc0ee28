/*
 * Forwards ILiveUpdateListener calls onto the message bus: each DatabaseNewResults becomes the
 * payload of a GenericMessage addressed to LiveUpdateAddress and is handed to the context switch.
 * It mirrors DatabaseListenerProxy, differing only in the destination address.
 */
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.Database;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.Interfaces.Messages;

namespace Lorrator.MODTCPLibrary.Proxies
{
   internal class LiveUpdateListenerProxy : ILiveUpdateListener
   {
      IMessageContextSwitch messageSwitch;

      Lorrator.Library.DataEntities.Messages.BusAddresses.Address destination = new DataEntites.Messages.BusAddresses.LiveUpdateAddress();

      public LiveUpdateListenerProxy(IMessageContextSwitch messageSwitch)
      {
         this.messageSwitch = messageSwitch;
      }

      #region ILiveUpdateListener Members

      public void ProcessNewResults(DatabaseNewResults newResults)
      {
         messageSwitch.RouteMessage(
            new GenericMessage() { Destination = destination, Payload = newResults });
      }
      #endregion
   }
}
