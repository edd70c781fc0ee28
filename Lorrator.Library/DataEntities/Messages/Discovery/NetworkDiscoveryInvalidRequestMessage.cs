/*
 * Wraps whatever was received when a discovery packet was not recognised.
 */
namespace Lorrator.Library.DataEntities.Messages.Discovery
{
    public class NetworkDiscoveryInvalidRequestMessage
    {
        public object Received { get; set; }
    }
}
