// Replacement for the maker's TP.Library (not obtainable): the MS Access supplier, through
// System.Data.OleDb and the Access provider as on Windows. MS Access cannot be had here, so this
// file is compiled but not run.
using System.Data.Common;
using System.Data.OleDb;

namespace TP.Library.Database
{
    /// <summary>
    /// ServerName is the database file; ConnectionParams.Password is the file's password.
    /// </summary>
    internal class AccessDatabase : DatabaseInterface
    {
        private ServerDatabaseName name;

        internal AccessDatabase(ServerDatabaseName name, uint connectTimeout, bool pooling)
        {
            this.name = name;
        }

        protected override DbConnection OpenConnection()
        {
            var builder = new OleDbConnectionStringBuilder()
            {
                Provider = "Microsoft.ACE.OLEDB.12.0",
                DataSource = this.name.ServerName,
            };
            if (this.ConnectionParams.Password != null)
            {
                builder["Jet OLEDB:Database Password"] = this.ConnectionParams.Password;
            }
            var connection = new OleDbConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
