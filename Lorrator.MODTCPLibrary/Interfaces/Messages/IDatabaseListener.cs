/*
 * Contract for receiving new database results; DatabaseListenerProxy implements it by forwarding
 * them over the bus.
 */
using Lorrator.Library.DataEntities.Messages.Database;

namespace Lorrator.MODTCPLibrary.Interfaces.Messages
{
   public interface IDatabaseListener
   {
      void ProcessNewResults(DatabaseNewResults newResults);
   }
}
