/*
 * Receives the server name taken from the first response to a discovery request.
 */
namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces
{
    public interface IConnectionListener
    {
        void DiscoveredServiceName(string server);
        void ConnectedToService(bool connected);
    }
}
