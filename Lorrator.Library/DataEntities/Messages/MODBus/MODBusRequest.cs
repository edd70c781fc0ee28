/*
 * Describes one Modbus read or write: target address text, transaction ID, register function,
 * start and quantity, values to write, and unit ID.
 */
using System;
using System.Collections.Generic;
using Lorrator.Library.Hardware;

namespace Lorrator.Library.DataEntities.Messages.MODBus
{
    public class MODBusRequest
    {
        public string Address { get; set; }

        public ushort TransactionID { get; set; }

        public bool Read { get; set; }

        public HardwareLayout.Function Type { get; set; }

        public ushort Start { get; set; }

        public ushort Quantity { get; set; }

        public List<ushort> Values { get; set; }

        public byte UnitID { get; set; }
    }
}
