// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Net;

namespace TP.Library.ProtocolHandlers
{
    /// <summary>
    /// The extra datagram operations that <see cref="UdpProtocolHandler"/> needs from its socket.
    /// </summary>
    internal interface IDatagramSocket
    {
        /// <summary>
        /// Gets the sender of the datagram received last.
        /// </summary>
        IPEndPoint LastRemoteEndPoint { get; }

        /// <summary>
        /// Starts sending a datagram to the given destination.
        /// </summary>
        IAsyncResult BeginSendTo(byte[] buffer, int offset, int size, IPEndPoint destination, AsyncCallback callback, object state);
    }
}
