/*
 * Empty marker type; only its type matters when it is passed through ProcessDisconnected.
 */
namespace Lorrator.MODTCPLibrary.DataEntites.Messages.LP
{
    public class MODTCPDisconnectedMessage
    {

    }
}
