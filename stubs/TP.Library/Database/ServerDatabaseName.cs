// Replacement for the maker's TP.Library (not obtainable): names a database on a server, written
// from its callers (Lorrator.Library LPADatabaseFactory, Lorrator.LPAView AccessDB).
namespace TP.Library.Database
{
    /// <summary>
    /// A server (for Access, the database file) and a database on it, with the supplier that serves
    /// it.
    /// </summary>
    public class ServerDatabaseName
    {
        public enum DatabaseSupplier
        {
            SQLServer,
            Access,
        }

        public ServerDatabaseName()
        {
        }

        public ServerDatabaseName(string serverName, string databaseName)
        {
            this.ServerName = serverName;
            this.DatabaseName = databaseName;
        }

        public string ServerName { get; set; }

        public string DatabaseName { get; set; }

        /// <summary>
        /// SQLServer unless set.
        /// </summary>
        public DatabaseSupplier DatabaseType { get; set; }
    }
}
