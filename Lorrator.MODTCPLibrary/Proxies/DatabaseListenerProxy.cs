/*
 * Implements IDatabaseListener by wrapping each DatabaseNewResults in a GenericMessage addressed
 * to DatabaseAddress and handing it to the message context switch, so callers never reach the
 * consumer directly. The address object is created once per proxy and reused for every message.
 */
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.Database;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.Interfaces.Messages;

namespace Lorrator.MODTCPLibrary.Proxies
{
   internal class DatabaseListenerProxy : IDatabaseListener
   {
      IMessageContextSwitch messageSwitch;

      Lorrator.Library.DataEntities.Messages.BusAddresses.Address destination = new DataEntites.Messages.BusAddresses.DatabaseAddress();

      public DatabaseListenerProxy(IMessageContextSwitch messageSwitch)
      {
         this.messageSwitch = messageSwitch;
      }

      #region IDatabaseListener Members

      public void ProcessNewResults(DatabaseNewResults newResults)
      {
         messageSwitch.RouteMessage(
            new GenericMessage() {Destination=destination, Payload=newResults });
      }
      #endregion
   }
}
