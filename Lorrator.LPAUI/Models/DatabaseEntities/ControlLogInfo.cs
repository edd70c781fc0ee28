/*
 * Holds one [Log_Table] row as plain properties with no logic. Every column except ID is nullable,
 * so a NULL column reads as null instead of a default value.
 */
using System;

namespace Lorrator.LPAUI.Models.DatabaseEntities
{
    /// <summary>
    /// The values of one [Log_Table] row; null stands for a NULL column.
    /// </summary>
    public class ControlLogInfo
    {
        public Guid ID { get; set; }
        public uint? Machine { get; set; }
        public int? TestNumber { get; set; }
        public int? Type { get; set; }
        public DateTime? TestDateTime { get; set; }
        public string TestRef { get; set; }
        public int? ISO4 { get; set; }
        public int? ISO6 { get; set; }
        public int? ISO14 { get; set; }
        public string NAS_Class { get; set; }
        public int? Volume { get; set; }
        public double? RH { get; set; }
        public double? Temperature { get; set; }
        public string Customer { get; set; }
        public string TestPoint { get; set; }
        public string CustomerInfo { get; set; }
    }
}
