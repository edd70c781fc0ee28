/*
 * Implements IEventListener by forwarding each debug, info or error event onto the message bus.
 * Every call wraps the event in a GenericMessage addressed to this proxy's EvtAddress and hands it
 * to the switch's RouteMessage. Where the event is delivered is then decided by the router's
 * handler for that address type.
 */
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.DataEntities.Messages.Bus;

namespace Lorrator.Library.Proxies.Event
{
    class EventListenerProxy : IEventListener
    {
        private IMessageContextSwitch messageSwitch;
        
        /// <summary>
        /// One address instance, created with the proxy, is shared by every message it sends; the
        /// router chooses its handler from this object's runtime type.
        /// </summary>
        private Address destination = new EvtAddress();

        public EventListenerProxy(IMessageContextSwitch messageSwitch)
        {
            this.messageSwitch = messageSwitch;
        }

        /// <summary>
        /// Processes the debug.
        /// </summary>
        /// <param name="message">The message.</param>
        public void ProcessDebug(EventDebugMessage message)
        {
            messageSwitch.RouteMessage(new GenericMessage() { Destination = destination, Payload = message });
        }

        /// <summary>
        /// Processes the info.
        /// </summary>
        /// <param name="message">The message.</param>
        public void ProcessInfo(EventInfoMessage message)
        {
            messageSwitch.RouteMessage(new GenericMessage() { Destination = destination, Payload = message });
        }

        /// <summary>
        /// Processes the error.
        /// </summary>
        /// <param name="message">The message.</param>
        public void ProcessError(EventErrorMessage message)
        {
            messageSwitch.RouteMessage(new GenericMessage() { Destination = destination, Payload = message });
        }
    }
}
