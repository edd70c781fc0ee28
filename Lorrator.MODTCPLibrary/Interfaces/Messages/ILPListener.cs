/*
 * Contract with three callbacks, for register responses and for connect and disconnect notices;
 * LPListenerProxy routes each argument to LPAddress.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.MODTCPLibrary.DataEntites.Messages.LP;

namespace Lorrator.MODTCPLibrary.Interfaces.Messages
{
    public interface ILPListener
    {
        void ProcessRegisters(MODBusResponse message);
        void ProcessConnected(MODTCPConnectedMessage message);
        void ProcessDisconnected(MODTCPDisconnectedMessage message);
    }
}
