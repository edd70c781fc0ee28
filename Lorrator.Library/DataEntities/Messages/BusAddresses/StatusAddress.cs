/*
 * Bus Address whose instances are built with one fixed Guid, which Identifier also exposes
 * statically, so it can be compared without an instance.
 */
using System;

namespace Lorrator.Library.DataEntities.Messages.BusAddresses
{
    public class StatusAddress : Address
    {
        private static Guid identifier = Guid.Parse("B272A4D3-A096-4995-8768-BC85AF5B9122");
        public static Guid Identifier { get { return identifier; } }
        public StatusAddress()
            : base(identifier)
        {

        }
    }
}
