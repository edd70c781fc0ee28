/*
 * Asked as the discovery thread starts, to supply both listeners the controller reports to.
 */
namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces
{
    public interface IDiscoveryStartingListener
    {
        IStatusTalker DiscoveryStarting(out IConnectionListener connectionListener);
    }
}
