/*
 * Callbacks for connect, send and disconnect outcomes and received data, mostly with user data.
 */
namespace Lorrator.MODTCP.MODTCPProcessor
{
    interface IMODResponse
    {
        void Connected(bool success, object userData);
        void Sent(bool success, object userData);
        void Received(object received, object userData);
        void Disconnected(bool success);
    }
}
