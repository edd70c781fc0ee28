/*
 * Receives new results for one serial number; TestReadState passes true for full downloads.
 */
using Lorrator.Library.DataEntities.Messages.Database;
using System.Collections.Generic;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    interface IDatabaseInterface
    {
        void ReceivedNewResults(uint serialNumber, List<LogInfoUpload> newResults, bool allResults);
    }
}
