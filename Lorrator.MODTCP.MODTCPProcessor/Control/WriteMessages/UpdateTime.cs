/*
 * Holds one optional target time, left null when none is set.
 */
using System;

namespace Lorrator.MODTCP.MODTCPProcessor.Control.WriteMessages
{
    class UpdateTime
    {
        public DateTime? RequiredTime { get; set; }
    }
}
