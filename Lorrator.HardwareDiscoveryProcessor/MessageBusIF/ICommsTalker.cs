/*
 * Sends each discovery message built by the hardware discovery controller.
 */
namespace Lorrator.HardwareDiscoveryProcessor.MessageBusIF
{
    interface ICommsTalker
    {
        void Send(HardwareDiscoveryMessage hardwareDiscoveryMessage);
    }
}
