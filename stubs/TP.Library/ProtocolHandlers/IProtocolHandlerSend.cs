// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;

namespace TP.Library.ProtocolHandlers
{
    /// <summary>
    /// The sending side of a socket as a protocol handler sees it.
    /// </summary>
    public interface IProtocolHandlerSend
    {
        /// <summary>
        /// Starts sending part of a buffer.
        /// </summary>
        /// <param name="buffer">The bytes to send.</param>
        /// <param name="offset">The first byte to send.</param>
        /// <param name="size">How many bytes to send.</param>
        /// <param name="callback">Called when the send completes.</param>
        /// <param name="state">Passed back in the result's AsyncState.</param>
        /// <returns>The pending operation.</returns>
        IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
    }
}
