/*
 * Creates an event listener as an EventListenerProxy bound to the given message context switch,
 * returning a new proxy on each call.
 */
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.Library.Proxies.Event;
using Lorrator.Library.Interfaces.Bus;

namespace Lorrator.Library.Factories
{
    public class EventFactory
    {
        public static IEventListener Listener(IMessageContextSwitch messageContextSwitch)
        {
            return new EventListenerProxy(messageContextSwitch);
        }
    }
}
