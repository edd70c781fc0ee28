/*
 * Wraps any payload object together with the bus Address it is sent to.
 */
using Lorrator.Library.DataEntities.Messages.BusAddresses;

namespace Lorrator.Library.DataEntities.Messages.Bus
{
    public class GenericMessage
    {
        public Address Destination { get; set; }

        public object Payload { get; set; }
    }   //  class GenericMessage
}   //  namespace Lorrator.Library.DataEntities.Messages.Bus
