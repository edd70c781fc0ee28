using System.Collections.Generic;
using Lorrator.StatusLibrary.DataEntities;
using TP.Library.Database;

namespace Lorrator.LPAView.Models.Database
{
    /// <summary>
    /// A results database: ResultsQuery asks it for the SQL fragments of each filter and ordering
    /// and runs the query on its DatabaseInterface.
    /// </summary>
    interface ILPADatabase
    {
        IDatabaseInterface DatabaseInterface { get; }

        void AddFilter(ref string topRowsText, ref string whereText, IDBFilter filter);

        void AddOrdering(ref string orderByText, IDBOrdering ordering);

        List<StatusResult> Read(List<IDBFilter> filters, List<IDBOrdering> ordering);
    }
}
