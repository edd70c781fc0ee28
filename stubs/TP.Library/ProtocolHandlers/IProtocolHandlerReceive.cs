// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;

namespace TP.Library.ProtocolHandlers
{
    /// <summary>
    /// The receiving side of a socket as a protocol handler sees it.
    /// </summary>
    public interface IProtocolHandlerReceive
    {
        /// <summary>
        /// Starts receiving into part of a buffer.
        /// </summary>
        /// <param name="buffer">The buffer to fill.</param>
        /// <param name="offset">Where to put the first byte received.</param>
        /// <param name="size">The most bytes to receive.</param>
        /// <param name="callback">Called when bytes have arrived.</param>
        /// <param name="state">Passed back in the result's AsyncState.</param>
        /// <returns>The pending operation.</returns>
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
    }
}
