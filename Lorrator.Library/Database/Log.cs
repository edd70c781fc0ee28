/*
 * Maps each property to the Log_Table column of the same name, except TestDateTime; the value
 * columns are nullable so that NULLs in the table load as null.
 */
using System;
using System.Data.Linq.Mapping;

namespace Lorrator.Library.Database
{
    /// <summary>
    /// LINQ to SQL entity for one row of Log_Table, as LogDataContext.Logs returns it. The columns
    /// are those of LogRow.
    /// </summary>
    [Table(Name = "Log_Table")]
    public class Log
    {
        /// <summary>
        /// LINQ to SQL uses the primary key to identify a row when tracking, updating or deleting
        /// it.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public Guid LogID { get; set; }

        [Column]
        public string Machine { get; set; }

        [Column]
        public int? TestNumber { get; set; }

        [Column]
        public int? Type { get; set; }

        /// <summary>
        /// Mapped by name to the DateTime column, matching ColumnIndex.DateTime in LogRow.
        /// </summary>
        [Column(Name = "DateTime")]
        public DateTime? TestDateTime { get; set; }

        [Column]
        public string TestRef { get; set; }

        [Column]
        public string NASClass { get; set; }

        [Column]
        public int? Volume { get; set; }

        [Column]
        public double? RH { get; set; }

        [Column]
        public double? Temperature { get; set; }

        [Column]
        public string Customer { get; set; }

        [Column]
        public string TestPoint { get; set; }

        [Column]
        public string CustomerInfo { get; set; }
    }
}
