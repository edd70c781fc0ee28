/*
 * Creates a status listener as a StatusListenerProxy bound to the given message context switch,
 * returning a new proxy on each call.
 */
using Lorrator.Library.Interfaces.Messages.Status;
using Lorrator.Library.Proxies.Status;
using Lorrator.Library.Interfaces.Bus;

namespace Lorrator.Library.Factories
{
    public class StatusFactory
    {
        public static IStatusListener Listener(IMessageContextSwitch messageContextSwitch)
        {
            return new StatusListenerProxy(messageContextSwitch);
        }
    }
}
