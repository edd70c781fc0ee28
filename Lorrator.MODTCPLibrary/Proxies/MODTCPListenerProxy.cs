/*
 * Implements IMODTCPListener by routing each call through the message context switch instead of
 * handling it. Plain requests, connect requests and database-available notices each become the
 * payload of a GenericMessage addressed to MODTCPAddress. The proxy creates a single address
 * object and shares it across every message, so receivers can tell the three kinds apart only by
 * payload type.
 */
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.Interfaces.Messages;

namespace Lorrator.MODTCPLibrary.Proxies
{
   internal class MODTCPListenerProxy : IMODTCPListener
   {
      IMessageContextSwitch messageSwitch;
      
      Lorrator.Library.DataEntities.Messages.BusAddresses.Address destination = new Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses.MODTCPAddress();

      public MODTCPListenerProxy(IMessageContextSwitch messageSwitch)
      {
         this.messageSwitch = messageSwitch;
      }

      #region IMODTCPListener Members

      public void ProcessRequest(MODBusRequest request)
      {
         messageSwitch.RouteMessage(new GenericMessage() {
            Destination = destination, Payload = request });
      }


      public void ProcessConnectRequest(MODBusConnectRequest request)
      {
         messageSwitch.RouteMessage(new GenericMessage()
         {
            Destination = destination,
            Payload = request
         });
      }

      public void ProcessDatabaseAvailable(MODBusDatabaseAvailable message)
      {
         messageSwitch.RouteMessage(new GenericMessage() {
            Destination = destination, Payload = message });
      }
      #endregion
   }
}
