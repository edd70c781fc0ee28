/*
 * Commands for a MODBus connection identified by ConnectionInfo, each returning a success flag;
 * Connect also takes caller-supplied data.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;

namespace Lorrator.MODTCP.MODTCPProcessor
{
    interface IMODCommand
    {
        bool Connect(ConnectionInfo connectionInfo, object UserData);
        bool Send(ConnectionInfo connectionInfo, MODBusRequest data);
        bool Disconnect(ConnectionInfo connectionInfo);
        bool Close(ConnectionInfo connectionInfo);
    }
}
