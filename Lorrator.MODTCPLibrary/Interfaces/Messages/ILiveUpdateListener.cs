/*
 * Has the same single callback as IDatabaseListener; its proxy targets LiveUpdateAddress instead.
 */
using Lorrator.Library.DataEntities.Messages.Database;

namespace Lorrator.MODTCPLibrary.Interfaces.Messages
{
   public interface ILiveUpdateListener
   {
      void ProcessNewResults(DatabaseNewResults newResults);
   }
}
