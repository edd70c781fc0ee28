using TP.Library.Database;

namespace Lorrator.LPAView.Models.Database
{
    /// <summary>
    /// Base for row types that build SQL text for callers to run. An implementation may throw
    /// NotSupportedException for an operation its table does not allow, as LogRow does.
    /// </summary>
    public abstract class BaseRow
    {
        /// <summary>
        /// Returns the SQL to insert the current row values into the database.
        /// </summary>
        public abstract string AddRowSQL(IDatabaseInterface db);

        /// <summary>
        /// Returns the SQL to delete the current row from the database, based on primary key.
        /// Throws an exception if the primary key for this row is uninitialised.
        /// </summary>
        public abstract string DeleteRowSQL(IDatabaseInterface db);

        /// <summary>
        /// Returns the SQL to update the corresponding row in the database with current values, based on primary key.
        /// Throws an exception if the primary key for this row is uninitialised.
        /// </summary>
        public abstract string UpdateRowSQL(IDatabaseInterface db);
    }
}
