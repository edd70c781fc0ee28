/*
 * Bus Address whose instances are built with one fixed Guid, also exposed statically as Identifier
 * for comparison without an instance.
 */
using System;

namespace Lorrator.Library.DataEntities.Messages.BusAddresses
{
    public class EvtAddress : Address
    {
        private static Guid identifier = Guid.Parse("39C2B203-CC10-462B-8ECC-99005BEAAE32");
        public static Guid Identifier { get { return identifier; } }
        public EvtAddress() : base(identifier)
        {
        }
    }
}
