/*
 * Entry points for incoming MODTCP messages, outgoing MODBus requests and connect requests.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.MODTCPLibrary.MODTCP;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    interface ICommsListener
    {
        void Receive(MODTCPMessage message);
        void Send(MODBusRequest message);
        void Connect(MODBusConnectRequest message);
    }
}
