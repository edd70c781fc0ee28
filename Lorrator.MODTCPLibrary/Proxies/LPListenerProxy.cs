/*
 * Implements ILPListener for senders on the message bus. Register responses, connected notices and
 * disconnected notices are each wrapped unchanged as the payload of a GenericMessage addressed to
 * LPAddress and passed to the context switch. One LPAddress instance per proxy serves all three
 * calls, so only the payload type tells them apart.
 */
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Messages.LP;
using Lorrator.MODTCPLibrary.Interfaces.Messages;

namespace Lorrator.MODTCPLibrary.Proxies
{
   internal class LPListenerProxy : ILPListener
   {
      IMessageContextSwitch messageSwitch;

      Lorrator.Library.DataEntities.Messages.BusAddresses.Address destination = new DataEntites.Messages.BusAddresses.LPAddress();

      public LPListenerProxy(IMessageContextSwitch messageSwitch)
      {
         this.messageSwitch = messageSwitch;
      }

      #region ILPListener Members

      public void ProcessRegisters(MODBusResponse message)
      {
         messageSwitch.RouteMessage(
            new GenericMessage() {Destination=destination, Payload=message });
      }


      public void ProcessConnected(MODTCPConnectedMessage message)
      {
         messageSwitch.RouteMessage(
             new GenericMessage() { Destination = destination, Payload = message });
      }

      public void ProcessDisconnected(MODTCPDisconnectedMessage message)
      {
         messageSwitch.RouteMessage(
            new GenericMessage() {Destination=destination, Payload=message });
      }
      #endregion
   }
}
