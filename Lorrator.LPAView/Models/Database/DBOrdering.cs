/*
 * A marker interface and two ordering types, each sorting by one column, ascending unless
 * Descending is set.
 */
using System;
using System.Timers;
using System.Windows;

namespace Lorrator.LPAView.Models.Database
{
    interface IDBOrdering
    {
    }

    class DBOrderingDateTime : IDBOrdering
    {
        public Boolean Descending { get; set; }
    }

    class DBOrderingTestNumber : IDBOrdering
    {
        public Boolean Descending { get; set; }
    }
}
