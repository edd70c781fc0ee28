// Replacement for the maker's TP.Library (not obtainable): opens a database through its supplier,
// written from its callers (Lorrator.Library LPADatabaseFactory, Lorrator.LPAView AccessDB).
namespace TP.Library.Database
{
    public static class DatabaseFactory
    {
        /// <summary>
        /// Connect timeout used when the caller gives none, in seconds.
        /// </summary>
        private const uint DefaultConnectTimeout = 15;

        public static IDatabaseInterface Produce(ServerDatabaseName name)
        {
            return Produce(name, DefaultConnectTimeout, true);
        }

        /// <summary>
        /// Nothing is opened here; each command opens its own connection.
        /// </summary>
        public static IDatabaseInterface Produce(ServerDatabaseName name, uint connectTimeout, bool pooling)
        {
            if (name.DatabaseType == ServerDatabaseName.DatabaseSupplier.Access)
            {
                return new AccessDatabase(name, connectTimeout, pooling);
            }
            return new SQLServerDatabase(name, connectTimeout, pooling);
        }
    }
}
