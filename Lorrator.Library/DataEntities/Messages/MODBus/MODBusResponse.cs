/*
 * Reply counterpart of MODBusRequest, carrying the TransactionID and UnitID, a nullable Error code
 * and a CRC error flag. Start, Quantity and DownloadStructureSize are nullable and stay null
 * unless set.
 */
using System;
using System.Collections.Generic;
using Lorrator.Library.Hardware;

namespace Lorrator.Library.DataEntities.Messages.MODBus
{
    public class MODBusResponse
    {
        public byte? Error { get; set; }

        public ushort TransactionID { get; set; }

        public bool CRCError { get; set; }

        public bool Read { get; set; }

        public HardwareLayout.Function Type { get; set; }

        public ushort? Start { get; set; }

        public ushort? Quantity { get; set; }
            
        public List<ushort> Values { get; set; }

        public byte UnitID { get; set; }

        public int? DownloadStructureSize { get; set; }
    }   //  class MODBusResponse
}   //  namespace Lorrator.Library.DataEntities.Messages.MODBus
