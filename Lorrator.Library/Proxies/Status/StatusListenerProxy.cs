/*
 * Implements IStatusListener by routing each device status, whatever its type, through the switch
 * in a GenericMessage addressed to a StatusAddress.
 */
using Lorrator.Library.Interfaces.Messages.Status;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.DataEntities.Messages.Bus;

namespace Lorrator.Library.Proxies.Status
{
    class StatusListenerProxy : IStatusListener
    {
        private IMessageContextSwitch messageSwitch;
       
        /// <summary>
        /// Shared by every message this proxy sends; its runtime type picks the router's handler.
        /// </summary>
        private Address destination = new StatusAddress();

        public StatusListenerProxy(IMessageContextSwitch messageSwitch)
        {
            this.messageSwitch = messageSwitch;
        }

        /// <summary>
        /// Post a device status
        /// </summary>
        /// <param name="message">The message.</param>
        public void Device(object message)
        {
            messageSwitch.RouteMessage(new GenericMessage() { Destination = destination, Payload = message });
        }
    }
}
