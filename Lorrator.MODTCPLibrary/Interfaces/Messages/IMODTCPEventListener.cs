/*
 * Declares callbacks receiving event messages, with separate methods for debug, info and error
 * messages.
 */
using Lorrator.Library.DataEntities.Messages.Events;

namespace Lorrator.MODTCPLibrary.Interfaces.Messages
{
    public interface IMODTCPEventListener
    {
        void ProcessDebug(EventDebugMessage message);
        void ProcessInfo(EventInfoMessage message);
        void ProcessError(EventErrorMessage message);
    }
}
