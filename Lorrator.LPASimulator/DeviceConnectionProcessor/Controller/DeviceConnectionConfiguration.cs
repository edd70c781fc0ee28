/*
 * Settings handed to the connection thread, holding only a port number.
 */
namespace Lorrator.LPASimulator.DeviceConnectionProcessor.Controller
{
    internal class DeviceConnectionConfiguration
    {
        public ushort Port { get; set; }
    }
}
