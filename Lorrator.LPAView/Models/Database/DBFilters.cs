/*
 * A marker interface and two filter types, which AccessDB.AddFilter turns into a TOP clause or a
 * machine condition.
 */
using System;
using System.Timers;
using System.Windows;

namespace Lorrator.LPAView.Models.Database
{
    interface IDBFilter
    {
    }

    class DBFilterTopRows : IDBFilter
    {
        public UInt32 RowCount { get; set; }
    }

    class DBFilterDevice : IDBFilter
    {
        public string Device { get; set; }
    }

}
