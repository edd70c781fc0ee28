/*
 * Contract for anything able to send a device discovery response message.
 */
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Messages;

namespace Lorrator.LPASimulator.DeviceDiscoveryProcessor.Interfaces
{
    internal interface ICommsTalker
    {
        void Send(DeviceDiscoveryResponseMessage message);
    }
}
