/*
 * Declares callbacks receiving MODBus requests, connect requests and database-available notices,
 * each as its own message type.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;

namespace Lorrator.MODTCPLibrary.Interfaces.Messages
{
    public interface IMODTCPListener
    {
        void ProcessRequest(MODBusRequest request);
        void ProcessConnectRequest(MODBusConnectRequest request);
        void ProcessDatabaseAvailable(MODBusDatabaseAvailable message);
    }
}
