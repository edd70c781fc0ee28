/*
 * Receives the full discovery response; delivering one also stops the controller's periodic
 * resend.
 */
using Lorrator.Library.Discovery.Protocols;

namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces
{
    public interface IStatusTalker
    {
        void DiscoveredServer(NetworkDiscoveryResponseMessage response);
    }
}
