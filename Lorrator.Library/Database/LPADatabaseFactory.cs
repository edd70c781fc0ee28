/*
 * Opens an LPA database on a SQL Server instance; if the database is missing, it creates it and
 * builds its schema from the embedded UpdateScript.sql resource. OpenOrCreateDatabase first asks
 * the server's master database whether the named database exists. An existing database is brought
 * to the latest schema version through LPAVersion; a missing one is created, opened and scripted.
 * RunScript splits the embedded script into batches at GO lines and sends each batch as one
 * command.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using TP.Library.Database;
using Lorrator.Library.Database.Update;

namespace Lorrator.Library.Database
{
    /// <summary>
    /// Factory that supports the opening of LPA databases on a server
    /// </summary>
    public static class LPADatabaseFactory
    {
        /// <summary>
        /// Open LPA database on specified server
        /// </summary>
        public static IDatabaseInterface OpenDatabase(ServerDatabaseName name, uint connectTimeout, bool pooling)
        {
            return DatabaseFactory.Produce(name, connectTimeout, pooling);
        }

        /// <summary>
        /// Open LPA database on specified server and optionally create and populate
        /// if it does not exist.
        /// </summary>

	    public static IDatabaseInterface OpenOrCreateDatabase(ServerDatabaseName name, uint connectTimeout, bool pooling, out bool? created)
	    {
		    IDatabaseInterface database = null;
		    created = null;
            // The existence check runs against master on the same server, with pooling off,
            // because the target database may not exist yet.
            IDatabaseInterface masterDatabase = DatabaseFactory.Produce(new ServerDatabaseName(name.ServerName, "master"), connectTimeout, false);
		    using (IDataReader reader = masterDatabase.ExecuteReader(masterDatabase.Format("select name from sysdatabases where name={0}", name.DatabaseName)))
		    {
			    if (reader.Read())
			    {
				    database = OpenDatabase(name, connectTimeout, pooling);
				    var version = new LPAVersion(database);
				    // UpdateVersion applies the embedded script if the stored version is older.
				    // The result must then equal the script's latest version, or the database is
				    // rejected with NotUpdatable; a stored version newer than the script is
				    // rejected the same way.
				    int currentversion = version.UpdateVersion();
                    int latestversion = LPAVersion.LatestVersionNumber();
				    if (currentversion != latestversion)
				    {
					    throw new LPADatabaseVersionException(LPADatabaseVersionException.VersionInfo.NotUpdatable);
				    }
				    else
				    {
					    created = false;
				    }
			    }
			    else
			    {
                    // Closing brackets in the name are doubled so it stays one bracketed
                    // identifier; for example, a]b becomes [a]]b].
                    masterDatabase.ExecuteCommand("CREATE DATABASE [" + (name.DatabaseName ?? string.Empty).Replace("]", "]]") + "]");
                    database = DatabaseFactory.Produce(name, connectTimeout, pooling);
                    created = true;
                    RunCreateScript(database);
			    }
		    }
		    return database;
	    }
        private static int RunCreateScript(IDatabaseInterface database)
        {
            // RunScript builds the schema. UpdateVersion then re-reads Version_Table, and if the
            // stored version is still below the latest, it runs the embedded script again through
            // LPAVersion.
            RunScript(database, "UpdateScript.sql");
            LPAVersion version = new LPAVersion(database);
            return version.UpdateVersion();
            
        }

        private static void RunScript(IDatabaseInterface database, string scriptname)
        {
            var sb = new StringBuilder();
            // resourceName is a concatenation of the namespace, name of directory, file name:
            string resourceName = "Lorrator.Library.Database.UpdateScript." + scriptname;
            using (var resourceStream = typeof(LPADatabaseFactory).Assembly.GetManifestResourceStream(resourceName))
            {
                using (TextReader tr = new StreamReader(resourceStream))
                {
                    string cmdString = tr.ReadLine();
                    while (cmdString != null)
                    {
                        // The 'GO' statement indicates that the commands are to be executed immediately
                        if (String.Compare(cmdString, "go", true) == 0)
                        {
                            // A line equal to GO, ignoring case but not surrounding spaces, ends
                            // the batch: the collected lines go out as one command and the buffer
                            // starts over. Empty lines are never added.
                            string str = sb.ToString();
                            if (!string.IsNullOrEmpty(str))
                            {
                                database.ExecuteCommand(str);
                            }
                            sb = new StringBuilder();
                        }
                        else if (!string.IsNullOrEmpty(cmdString))
                        {
                            sb.AppendLine(cmdString);
                        }
                        cmdString = tr.ReadLine();
                    }
                }
            }
            // Update database
            string finalString = sb.ToString();
            // Text after the last GO line, or a whole script with no GO, is sent here as the final
            // batch.
            if (!string.IsNullOrEmpty(finalString))
            {
                database.ExecuteCommand(finalString);
            }
        }
    }
}
