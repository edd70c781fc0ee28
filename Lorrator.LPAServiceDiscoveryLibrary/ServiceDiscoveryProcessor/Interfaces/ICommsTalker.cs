/*
 * Lets the controller hand a discovery request to the owner of the UDP socket.
 */
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Messages;

namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces
{
    interface ICommsTalker
    {
        void Send(ServiceDiscoveryRequestMessage message);
    }
}
