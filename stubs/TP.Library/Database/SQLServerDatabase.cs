// Stand-in for Microsoft SQL Server (not obtainable here) behind the replacement of the maker's
// TP.Library: each database is a SQLite file, opened through Mono.Data.Sqlite. The server name is a
// folder and the database name a file "<name>.db" in it. The T-SQL the callers send runs as it is,
// with only this mapped: the [dbo]. schema prefix is dropped; on "master", the sysdatabases query
// sees the files in the folder and CREATE DATABASE [name] creates one; and an update script batch
// gated by an "IF @CurrentVersion = N" line is run here only when the stored version is N.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace TP.Library.Database
{
    internal class SQLServerDatabase : DatabaseInterface
    {
        private const string FileExtension = ".db";
        private const string VersionGate = "IF @CurrentVersion =";

        private ServerDatabaseName name;
        private uint connectTimeout;
        private bool pooling;

        internal SQLServerDatabase(ServerDatabaseName name, uint connectTimeout, bool pooling)
        {
            this.name = name;
            this.connectTimeout = connectTimeout;
            this.pooling = pooling;
        }

        private bool IsMaster
        {
            get { return string.Equals(this.name.DatabaseName, "master", StringComparison.OrdinalIgnoreCase); }
        }

        private string FileName(string databaseName)
        {
            return Path.Combine(this.name.ServerName, databaseName + FileExtension);
        }

        /// <summary>
        /// Opens the database file; a database that was never created fails as on a server.
        /// </summary>
        protected override DbConnection OpenConnection()
        {
            var connection = new SqliteConnection(string.Format("Data Source={0};FailIfMissing=True;Pooling={1};Default Timeout={2}",
                FileName(this.name.DatabaseName), this.pooling, this.connectTimeout));
            connection.Open();
            return connection;
        }

        public override IDataReader ExecuteReader(string commandText, IDictionary<string, object> parameters)
        {
            if (this.IsMaster)
            {
                return ReadMaster(commandText, parameters);
            }
            return base.ExecuteReader(MapSchema(commandText), parameters);
        }

        public override int ExecuteCommand(string commandText, IDictionary<string, object> parameters)
        {
            if (this.IsMaster)
            {
                return CreateDatabase(commandText);
            }
            List<string> lines = commandText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            int gate = lines.FindIndex(l => l.Trim().StartsWith(VersionGate, StringComparison.Ordinal));
            if (gate < 0)
            {
                return base.ExecuteCommand(MapSchema(commandText), parameters);
            }
            // The lines before the gate only read the version into @CurrentVersion in T-SQL; here
            // the version is read directly, as 0 when there is no version table or row yet.
            int gateVersion = int.Parse(lines[gate].Trim().Substring(VersionGate.Length).Trim());
            if (StoredVersion(lines.Take(gate)) != gateVersion)
            {
                return 0;
            }
            // The BEGIN and END lines around the step are T-SQL block markers.
            IEnumerable<string> step = lines.Skip(gate + 1).Where(l => !Regex.IsMatch(l, @"^\s*(BEGIN|END)\s*;?\s*$", RegexOptions.IgnoreCase));
            return base.ExecuteCommand(MapSchema(string.Join("\n", step)), parameters);
        }

        /// <summary>
        /// Runs the header's "SELECT @CurrentVersion = ..." as a plain SELECT of the value.
        /// </summary>
        private int StoredVersion(IEnumerable<string> header)
        {
            Match select = header.Select(l => Regex.Match(l, @"^\s*SELECT\s+@CurrentVersion\s*=\s*(.*?);?\s*$", RegexOptions.IgnoreCase)).FirstOrDefault(m => m.Success);
            if (select == null)
            {
                return 0;
            }
            try
            {
                using (IDataReader reader = base.ExecuteReader(MapSchema("SELECT " + select.Groups[1].Value), null))
                {
                    return reader.Read() ? Convert.ToInt32(reader.GetValue(0)) : 0;
                }
            }
            catch (SqliteException)
            {
                // No version table yet.
                return 0;
            }
        }

        private static string MapSchema(string commandText)
        {
            return Regex.Replace(commandText, @"\[dbo\]\.", string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Runs a query on master against a sysdatabases table of the database files in the folder.
        /// </summary>
        private IDataReader ReadMaster(string commandText, IDictionary<string, object> parameters)
        {
            var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            try
            {
                using (var create = new SqliteCommand("CREATE TABLE sysdatabases (name nvarchar(128) NOT NULL)", connection))
                {
                    create.ExecuteNonQuery();
                }
                IEnumerable<string> files = Directory.Exists(this.name.ServerName) ? Directory.GetFiles(this.name.ServerName, "*" + FileExtension) : new string[0];
                foreach (string file in files)
                {
                    using (var insert = new SqliteCommand("INSERT INTO sysdatabases (name) VALUES (@name)", connection))
                    {
                        insert.Parameters.Add(new SqliteParameter("@name", Path.GetFileNameWithoutExtension(file)));
                        insert.ExecuteNonQuery();
                    }
                }
                var command = new SqliteCommand(commandText, connection);
                if (parameters != null)
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value ?? DBNull.Value));
                    }
                }
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// CREATE DATABASE [name] creates the empty database file; it fails if the file exists.
        /// </summary>
        private int CreateDatabase(string commandText)
        {
            Match create = Regex.Match(commandText, @"^\s*CREATE\s+DATABASE\s+\[((?:[^\]]|\]\])*)\]\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!create.Success)
            {
                throw new NotSupportedException("The SQL Server stand-in runs only CREATE DATABASE [name] on master: " + commandText);
            }
            Directory.CreateDirectory(this.name.ServerName);
            using (new FileStream(FileName(create.Groups[1].Value.Replace("]]", "]")), FileMode.CreateNew))
            {
            }
            return 0;
        }
    }
}
