/*
 * Base for database rows: each subclass produces its own insert, delete and update SQL text for a
 * given database interface.
 */
using TP.Library.Database;

namespace Lorrator.Library.Database
{
    public abstract class BaseRow
    {
        public abstract string AddRowSQL(IDatabaseInterface db);
        public abstract string DeleteRowSQL(IDatabaseInterface db);
        public abstract string UpdateRowSQL(IDatabaseInterface db);
    }
}
