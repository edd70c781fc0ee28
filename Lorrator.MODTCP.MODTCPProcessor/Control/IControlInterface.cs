/*
 * Connection-side operations: connect, disconnect and send MODBus requests, with path and device
 * strings.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    interface IControlInterface
    {
        string Path { get; }
        void Connect();
        void Disconnect();
        void Send(MODBusRequest data);

        string Device { get; }
    }
}
