/*
 * Stores device results in the LPA database and passes on only the ones it has not seen before.
 * Initialise keeps the configuration, makes the drop folder and opens the database; when no SQL
 * server is configured it marks the database available at once. ProcessTimer retries an open that
 * failed, and every successful open is announced to MODTCPListener. ProcessNewResults reads the
 * machine's stored time and test-number pairs, inserts each unknown result with its count rows,
 * copies rows into an optional third party table, and forwards only the newly stored results to
 * the CSV drop folder, StatusUpdateListener and LiveUpdateListener.
 */
namespace Lorrator.DatabaseProcessor.Control
{
    using Lorrator.Library.Database;
    using Lorrator.Library.DataEntities.Messages.Database;
    using Lorrator.Library.DataEntities.Messages.Events;
    using Lorrator.Library.DataEntities.Messages.MODBus;
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.Library.Helpers;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.MODTCPLibrary.Interfaces.Messages;
    using Lorrator.StatusLibrary.DataEntities;
    using Lorrator.UploadLibrary;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using TP.Library.Database;

    /// <summary>
    /// Singleton that opens the LPA database, stores each new result once and passes the stored
    /// results on; it is only used from the database thread.
    /// </summary>
    internal class DatabaseController
    {
        /// <summary>
        /// Seconds allowed for connecting to the database server.
        /// </summary>
        private const uint ConnectTimeout = 15;

        /// <summary>
        /// The result type, as the CSV drop files write it (UploadResults).
        /// </summary>
        private const int ResultType = 5;

        /// <summary>
        /// Stays null until CreateInstance is called.
        /// </summary>
        public static DatabaseController Instance { get; private set; }

        /// <summary>
        /// All four listeners are optional: every use checks for null, so a listener that is not
        /// set just loses that output.
        /// </summary>
        public IEventListener EventListener { get; set; }
        public IMODTCPListener MODTCPListener { get; set; }
        public IStatusUpdateListener StatusUpdateListener { get; set; }
        public ILiveUpdateListener LiveUpdateListener { get; set; }

        /// <summary>
        /// Set by Initialise and read by SQLConfigured, OpenDatabase and ProcessNewResults, so
        /// Initialise has to run before any of them.
        /// </summary>
        private DatabaseConfiguration configuration;
        /// <summary>
        /// Null when no SQL server is configured or when the last open failed; ProcessNewResults
        /// then counts every result as new.
        /// </summary>
        private IDatabaseInterface database;
        /// <summary>
        /// True after a successful open, or at once when SQL is not configured; while it is false
        /// ProcessTimer keeps retrying.
        /// </summary>
        private bool databaseAvailable;

        private bool SQLConfigured
        {
            // Both names are needed. For example, a server name with an empty database name means
            // the processor runs with no database at all.
            get { return !string.IsNullOrEmpty(this.configuration.SQLServer) && !string.IsNullOrEmpty(this.configuration.SQLDatabase); }
        }

        /// <summary>
        /// Opens the database when one is configured, then tells MODTCP the database is available.
        /// </summary>
        public void Initialise(DatabaseConfiguration configuration)
        {
            // The connection and availability are cleared before opening, so a second Initialise
            // does not carry the previous open's state forward.
            this.configuration = configuration;
            this.database = null;
            this.databaseAvailable = false;

            // An empty Path means no drop folder and no CSV files. CreateDirectory does nothing
            // when the folder already exists.
            if (!string.IsNullOrEmpty(configuration.Path))
            {
                try
                {
                    Directory.CreateDirectory(configuration.Path);
                }
                catch (Exception ex)
                {
                    // The failure is only reported; the database is still opened.
                    Error(string.Format("Database processor cannot create the folder {0}: {1}", configuration.Path, ex.Message));
                }
            }

            OpenDatabase();
        }

        internal void Stop()
        {
        }

        /// <summary>
        /// Tries again to open a database that failed to open.
        /// </summary>
        internal void ProcessTimer()
        {
            if (!this.databaseAvailable)
            {
                OpenDatabase();
            }
        }

        private void OpenDatabase()
        {
            if (this.SQLConfigured)
            {
                try
                {
                    bool? created;
                    // created is true only when the factory made a new database.
                    this.database = LPADatabaseFactory.OpenOrCreateDatabase(new ServerDatabaseName(this.configuration.SQLServer, this.configuration.SQLDatabase), ConnectTimeout, true, out created);
                    // A created value of null or false is reported as "opened".
                    Info(string.Format("Database {0} on {1} {2}", this.configuration.SQLDatabase, this.configuration.SQLServer, (created == true) ? "created" : "opened"));
                }
                catch (Exception ex)
                {
                    this.database = null;
                    Error(string.Format("Failed to open database {0} on {1}: {2}", this.configuration.SQLDatabase, this.configuration.SQLServer, ex.Message));
                    // Returning here skips marking the database available and telling MODTCP,
                    // which leaves the retry to ProcessTimer.
                    return;
                }
            }

            // This is also reached when SQL is not configured, so the database counts as available
            // without any connection.
            this.databaseAvailable = true;

            // MODTCP hears of the database on every successful open, retries included.
            if (this.MODTCPListener != null)
            {
                this.MODTCPListener.ProcessDatabaseAvailable(new MODBusDatabaseAvailable());
            }
        }

        /// <summary>
        /// Stores the results not yet stored for the machine, adds the ones not yet in the third
        /// party table there, and passes the newly stored results on as CSV drop files, to status
        /// and to live update. Without a database every result counts as new.
        /// </summary>
        internal void ProcessNewResults(DatabaseNewResults message)
        {
            // A null or empty batch produces no output at all.
            if ((message.Results == null) || (message.Results.Count == 0))
            {
                return;
            }

            string machine = message.SerialNumber.ToString();
            List<LogInfoUpload> stored = new List<LogInfoUpload>();

            if (this.database == null)
            {
                stored.AddRange(message.Results);
            }
            else
            {
                try
                {
                    // The stored pairs are read once per batch and then kept up to date in memory
                    // as rows are inserted.
                    List<Tuple<DateTime?, int?>> known = ReadStoredResults(machine);
                    List<LogRow> thirdParty = null;

                    // Copying to the third party table needs both the select and the insert text.
                    // If either is missing, thirdParty stays null and this step is skipped.
                    if (!string.IsNullOrEmpty(this.configuration.ThirdPartySelect) && !string.IsNullOrEmpty(this.configuration.ThirdPartyInsert))
                    {
                        thirdParty = LogRow.ReadThirdPartyCache(this.database, this.configuration.ThirdPartySelect, new Dictionary<string, object>() { { "@Machine", machine } });
                    }

                    foreach (LogInfoUpload result in message.Results)
                    {
                        LogRow row = ToLogRow(machine, result);

                        // Tuple equality compares the contents. If a batch holds the same time and
                        // test number twice, the first is inserted and added to known, and the
                        // second is skipped.
                        if (!known.Contains(Tuple.Create(row.TestDateTime, row.TestNumber)))
                        {
                            // A single command holds the log row insert followed by one insert per
                            // count channel. Each count row is linked to the log row through
                            // ForeignID.
                            this.database.ExecuteCommand(row.AddRowSQL(this.database) + string.Concat(ToCountRows(row, result).Select(c => c.AddRowSQL(this.database))));
                            known.Add(Tuple.Create(row.TestDateTime, row.TestNumber));
                            stored.Add(result);
                        }

                        // This check does not depend on the one above, so a result that is already
                        // in Log_Table is still added to the third party table when it is missing
                        // there.
                        if ((thirdParty != null) && !thirdParty.Any(t => (t.TestDateTime == row.TestDateTime) && (t.TestNumber == row.TestNumber)))
                        {
                            this.database.ExecuteCommand(this.configuration.ThirdPartyInsert, ThirdPartyParameters(row));
                            thirdParty.Add(row);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the rest of the batch. Results stored before it stay in
                    // stored and are still passed on.
                    Error(string.Format("Failed to store results of {0}: {1}", machine, ex.Message));
                }
            }

            // When every result was already known, nothing is written or sent.
            if (stored.Count == 0)
            {
                return;
            }

            if (!string.IsNullOrEmpty(this.configuration.Path))
            {
                // Each batch gets a new Guid for its CSV generation.
                new UploadResults(this.configuration.Path) { EventListener = this.EventListener }.GenerateCSV(Guid.NewGuid(), stored);
            }

            if (this.StatusUpdateListener != null)
            {
                // The status collection is keyed by the machine's serial number as text.
                this.StatusUpdateListener.ProcessNewResults(new StatusCollection() { ID = machine, Results = stored.Select(ToStatusResult).ToList() });
            }

            if (this.LiveUpdateListener != null)
            {
                // AllResults is passed through unchanged, but Results is replaced by only the
                // newly stored results.
                this.LiveUpdateListener.ProcessNewResults(new DatabaseNewResults() { AllResults = message.AllResults, SerialNumber = message.SerialNumber, Results = stored });
            }
        }

        /// <summary>
        /// The time and test number of every result stored for the machine.
        /// </summary>
        private List<Tuple<DateTime?, int?>> ReadStoredResults(string machine)
        {
            var known = new List<Tuple<DateTime?, int?>>();
            var parameters = new Dictionary<string, object>() { { "@Machine", machine } };

            // The machine is passed as a parameter. A NULL column becomes a null tuple component,
            // so it still matches a new row whose value is null.
            using (IDataReader reader = this.database.ExecuteReader("SELECT [DateTime], [TestNumber] FROM [Log_Table] WHERE [Machine] = @Machine", parameters))
            {
                while (reader.Read())
                {
                    known.Add(Tuple.Create(reader.IsDBNull(0) ? (DateTime?)null : reader.GetDateTime(0), reader.IsDBNull(1) ? (int?)null : reader.GetInt32(1)));
                }
            }
            return known;
        }

        /// <summary>
        /// Device values are whole hundredths. For example, 2345 gives 23.45 and -150 gives -1.5.
        /// </summary>
        private static double? Hundredths(int value)
        {
            // Int32.MinValue marks a value the device did not give.
            return (value == int.MinValue) ? (double?)null : value / 100.0;
        }

        private static LogRow ToLogRow(string machine, LogInfoUpload result)
        {
            // Every call makes a new Guid, so each conversion of the same result gets a different
            // ID.
            return new LogRow(Guid.NewGuid())
            {
                Machine = machine,
                TestNumber = result.LogInfo.TestNumber,
                Type = ResultType,
                TestDateTime = TimestampHelper.Convert(result.TimeStamp),
                TestRef = result.Reference,
                RH = Hundredths(result.LogInfo.RH),
                Temperature = Hundredths(result.LogInfo.Temperature),
            };
        }

        /// <summary>
        /// One total count row per count channel, in channel order.
        /// </summary>
        private static IEnumerable<CountRow> ToCountRows(LogRow row, LogInfoUpload result)
        {
            // A null Count array gives no count rows.
            int[] counts = result.LogInfo.Count ?? new int[0];

            // For example, counts {120, 45, 3} give three Total rows with CountIndex 0, 1 and 2,
            // all pointing at row.ID.
            return counts.Select((count, index) => new CountRow()
            {
                ForeignID = row.ID,
                CountType = CountRow.CountRowType.Total,
                CountIndex = index,
                CountValue = count,
                ISO = ISOHelper.ISO(count),
            });
        }

        /// <summary>
        /// The row's values, named after the Log_Table columns, for the third party insert.
        /// </summary>
        private static Dictionary<string, object> ThirdPartyParameters(LogRow row)
        {
            // These are the parameter names the configured ThirdPartyInsert text can refer to.
            // Members that ToLogRow never sets are passed with whatever value LogRow holds for
            // them.
            return new Dictionary<string, object>()
            {
                { "@LogID", row.ID },
                { "@Machine", row.Machine },
                { "@TestNumber", row.TestNumber },
                { "@Type", row.Type },
                { "@DateTime", row.TestDateTime },
                { "@TestRef", row.TestRef },
                { "@NASClass", row.NASClass },
                { "@Volume", row.Volume },
                { "@RH", row.RH },
                { "@Temperature", row.Temperature },
                { "@Customer", row.Customer },
                { "@TestPoint", row.TestPoint },
                { "@CustomerInfo", row.CustomerInfo },
            };
        }

        private static StatusResult ToStatusResult(LogInfoUpload result)
        {
            // This uses the same conversions as ToLogRow, so status shows the same time and
            // hundredths values the database stores.
            return new StatusResult()
            {
                TestNumber = result.LogInfo.TestNumber,
                Type = ResultType,
                TestDateTime = TimestampHelper.Convert(result.TimeStamp),
                Reference = result.Reference,
                RH = Hundredths(result.LogInfo.RH),
                Temperature = Hundredths(result.LogInfo.Temperature),
                Count = result.LogInfo.Count,
            };
        }

        public void ProcessTestMessage(TestMessage message)
        {
            if (this.EventListener != null)
            {
                this.EventListener.ProcessDebug(new EventDebugMessage() { Text = string.Format("Database processor received test message: {0}", message.Message) });
            }
        }

        /// <summary>
        /// Without an EventListener the message is dropped silently; Error below works the same
        /// way.
        /// </summary>
        private void Info(string text)
        {
            if (this.EventListener != null)
            {
                this.EventListener.ProcessInfo(new EventInfoMessage() { Text = text });
            }
        }

        private void Error(string text)
        {
            if (this.EventListener != null)
            {
                this.EventListener.ProcessError(new EventErrorMessage() { Text = text });
            }
        }

        /// <summary>
        /// Only the first call creates the instance; Initialise resets its state on each start.
        /// </summary>
        public static void CreateInstance()
        {
            if (Instance == null)
            {
                Instance = new DatabaseController();
            }
        }
    }
}
