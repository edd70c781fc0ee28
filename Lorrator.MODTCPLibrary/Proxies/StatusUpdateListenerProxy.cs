/*
 * Implements IStatusUpdateListener by sending each StatusCollection as the payload of a
 * GenericMessage through the message context switch. Its destination is the shared library's
 * StatusAddress rather than one of this assembly's own addresses, and one address object is reused
 * for every message.
 */
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.MODTCPLibrary.Proxies
{
   internal class StatusUpdateListenerProxy : IStatusUpdateListener
   {


      IMessageContextSwitch messageSwitch;

      Lorrator.Library.DataEntities.Messages.BusAddresses.Address destination = new Lorrator.Library.DataEntities.Messages.BusAddresses.StatusAddress();

      public StatusUpdateListenerProxy(IMessageContextSwitch messageSwitch)
      {
         this.messageSwitch = messageSwitch;
      }

      #region IStatusUpdateListener Members

      public void ProcessNewResults(StatusCollection statusCollection)
      {
         messageSwitch.RouteMessage(new GenericMessage() { Destination = destination, Payload = statusCollection });
      }

      #endregion
   }
}
