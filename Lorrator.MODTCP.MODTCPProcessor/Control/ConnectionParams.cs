/*
 * Carries the event, database and status listeners that the controller hands to each connection it
 * creates.
 */
using Lorrator.Library.Interfaces.Messages.Status;
using Lorrator.MODTCPLibrary.Interfaces.Messages;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    internal class ConnectionParams
    {
        public IEventListener EventListener { get; set; }
        public IDatabaseInterface DatabaseInterface { get; set; }
        public IStatusListener StatusListener { get; set; }

    }
}
