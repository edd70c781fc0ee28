/*
 * Declares a single callback that receives a new StatusCollection of results.
 */
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.MODTCPLibrary.Interfaces.Messages
{
    public interface IStatusUpdateListener
    {
        void ProcessNewResults(StatusCollection statusCollection);
    }
}
