// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TP.Library.Sockets.Connection
{
    /// <summary>
    /// Lets a listening port be bound again at once after a listener closed (connections left in
    /// TIME_WAIT would block it on Linux), without letting two listeners share the port.
    /// </summary>
    internal static class ListenerAddressReuse
    {
        /// <summary>
        /// SOL_SOCKET on Linux.
        /// </summary>
        private const int LinuxSocketLevel = 1;

        /// <summary>
        /// SO_REUSEPORT on Linux.
        /// </summary>
        private const int LinuxReusePort = 15;

        /// <summary>
        /// Sets address reuse on a listening socket before it is bound. Mono also turns on
        /// SO_REUSEPORT with it on Linux, which would let a second listener bind the same port
        /// without an error; that part is turned off again.
        /// </summary>
        /// <param name="listener">The socket, not yet bound.</param>
        internal static void Enable(System.Net.Sockets.Socket listener)
        {
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return;
            }

            try
            {
                int off = 0;
                setsockopt(listener.Handle, LinuxSocketLevel, LinuxReusePort, ref off, sizeof(int));
            }
            catch (Exception)
            {
                // libc not reachable: the runtime's behaviour stays.
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int setsockopt(IntPtr socket, int level, int optionName, ref int optionValue, int optionLength);
    }
}
