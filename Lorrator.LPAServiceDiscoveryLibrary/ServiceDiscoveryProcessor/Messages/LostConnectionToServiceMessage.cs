/*
 * Empty marker queued on a lost service; its type alone routes it to the controller's restart.
 */
namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Messages
{
    class LostConnectionToServiceMessage
    {
        public LostConnectionToServiceMessage()
        {
        }
    }
}
