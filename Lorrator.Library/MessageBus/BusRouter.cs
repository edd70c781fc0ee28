/*
 * Back-reference filled by MessageContextSwitch's constructor, which stores itself in Package.
 */
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;

namespace Lorrator.Library.MessageBus
{
    public class BusRouter
    {
        public MessageContextSwitch Package { get; set; }
    }
}
