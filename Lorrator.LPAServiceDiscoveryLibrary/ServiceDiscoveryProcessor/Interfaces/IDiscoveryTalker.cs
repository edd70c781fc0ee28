/*
 * Lets outside code report a lost service so discovery requests resume.
 */
namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces
{
    public interface IDiscoveryTalker
    {
        void LostCommsToService();
    }
}
