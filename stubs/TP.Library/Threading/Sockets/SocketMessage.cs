// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.Threading.Sockets
{
    /// <summary>
    /// An event from a socket, queued for the owner's thread. Test the kind with is or as.
    /// </summary>
    public abstract class SocketMessage
    {
    }
}
