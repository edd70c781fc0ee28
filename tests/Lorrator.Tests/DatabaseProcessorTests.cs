/*
 * Runs the database processor on a real message bus and feeds it device results the way the MODTCP
 * processor sends them. Recording packages sit at the MODTCP, status, live update and event
 * addresses. Start builds the configuration and the bus, then waits until the processor's
 * MODBusDatabaseAvailable reaches the MODTCP recorder. Send pushes results, then waits for a
 * marker echoed back as a debug event, so the assertions after it see finished work. The tests
 * then check the SQLite tables, the CSV drop files and the messages passed on to status and live
 * update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Lorrator.DatabaseProcessor.MessageBusIF;
using Lorrator.Library.Database;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.DataEntities.Messages.Database;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.DataEntities.Messages.Test;
using Lorrator.Library.MessageBus;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.MessageBus;
using Lorrator.StatusLibrary.DataEntities;
using TP.Library.Database;
using Xunit;

namespace Lorrator.Tests
{
    /// <summary>
    /// The processor's controller is one per process, so these tests run one after another.
    /// </summary>
    public class DatabaseProcessorTests : IDisposable
    {
        /// <summary>
        /// Used as the device identifier in every result and, as a string, as the Machine stored
        /// for it.
        /// </summary>
        private const uint SerialNumber = 4711;

        private readonly string folder = Path.Combine(Path.GetTempPath(), "lorrator-dbp-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each recorder takes the place of another process's package and keeps the messages sent
        /// to it for the assertions.
        /// </summary>
        private readonly RecordingPackage modtcp = new RecordingPackage();
        private readonly RecordingPackage status = new RecordingPackage();
        private readonly RecordingPackage liveUpdate = new RecordingPackage();
        private readonly RecordingPackage events = new RecordingPackage();
        private MessageContextSwitch bus;
        private DatabaseConfiguration configuration;

        private string Server { get { return Path.Combine(folder, "server"); } }
        /// <summary>
        /// Ends with a directory separator, because the CSV writer appends file names to its folder
        /// by plain concatenation, as GenerateCSVWritesTheDropFiles also shows.
        /// </summary>
        private string CsvPath { get { return Path.Combine(folder, "csv") + Path.DirectorySeparatorChar; } }

        public void Dispose()
        {
            // Only a test that got as far as Start has a bus to stop, and the bus is stopped
            // before the folder it writes into is deleted.
            if (bus != null)
            {
                bus.Stop();
            }
            Directory.Delete(folder, true);
        }

        private void Start(bool withDatabase, string thirdPartySelect = null, string thirdPartyInsert = null)
        {
            // Without a database, the server and database name stay null and only the CSV path is
            // set; the third-party queries stay null unless a test passes them.
            configuration = new DatabaseConfiguration
            {
                Path = CsvPath,
                SQLServer = withDatabase ? Server : null,
                SQLDatabase = withDatabase ? "LPA" : null,
                ThirdPartySelect = thirdPartySelect,
                ThirdPartyInsert = thirdPartyInsert,
            };
            bus = new MessageContextSwitch(new MessageBusRouter(), "test");
            bus.Add(MODTCPAddress.Identifier, modtcp);
            bus.Add(StatusAddress.Identifier, status);
            bus.Add(LiveUpdateAddress.Identifier, liveUpdate);
            bus.Add(EvtAddress.Identifier, events);
            bus.Add(DatabaseAddress.Identifier, new DatabaseMessageBusSolder(configuration));
            bus.Start();
            // Waiting up to 10 s for the processor's MODBusDatabaseAvailable keeps a test from
            // sending results before the processor is up.
            Assert.NotNull(modtcp.WaitFor<MODBusDatabaseAvailable>(timeoutMs: 10000));
        }

        private static LogInfoUpload Result(int testNumber, uint timeStamp)
        {
            return new LogInfoUpload
            {
                Identifier = SerialNumber, Reference = "Ref " + testNumber, TimeStamp = timeStamp,
                LogInfo = new LogInfo { TestNumber = testNumber, Count = new[] { 8000, 2000, 130, 40, 20, 5, 1, 0 }, RH = 4550, Temperature = 2125 },
            };
        }

        private static DatabaseNewResults TwoResults()
        {
            // AllResults marks a full download; the two results are 600 seconds apart in device
            // time, which the third-party test matches with its prepared rows.
            return new DatabaseNewResults
            {
                AllResults = true, SerialNumber = SerialNumber,
                Results = new List<LogInfoUpload> { Result(7, 1700000000), Result(8, 1700000600) },
            };
        }

        /// <summary>
        /// Sends the results as the MODTCP processor does, then waits until they are handled.
        /// </summary>
        private void Send(DatabaseNewResults results)
        {
            Lorrator.MODTCPLibrary.Factories.DatabaseFactory.Listener(bus).ProcessNewResults(results);
            // A new marker on every call, so a debug event left over from an earlier Send can
            // never end this wait.
            string marker = Guid.NewGuid().ToString();
            bus.RouteMessage(new GenericMessage { Destination = new DatabaseAddress(), Payload = new TestMessage { Message = marker } });
            // The marker is routed after the results, so seeing it echoed means the processor has
            // got past them, as long as it handles its messages in the order they arrive.
            Assert.NotNull(events.WaitFor<EventDebugMessage>(e => e.Text.EndsWith(marker), 10000));
        }

        private IDatabaseInterface Database()
        {
            // Opens the database that Start already created, without creating one.
            return LPADatabaseFactory.OpenDatabase(new ServerDatabaseName(Server, "LPA"), 15, false);
        }

        private string[] Files(string pattern)
        {
            return Directory.GetFiles(CsvPath, pattern);
        }

        [Fact]
        public void NewResultsAreStoredOnceAndPassedOn()
        {
            Start(true);
            Assert.True(File.Exists(Path.Combine(Server, "LPA.db")));

            Send(TwoResults());

            IDatabaseInterface db = Database();
            List<LogRow> rows = LogRow.Read(db, "[TestNumber]");
            // Read ordered by TestNumber, so the rows come back as 7 then 8, whatever order they
            // were stored in.
            Assert.Equal(new int?[] { 7, 8 }, rows.Select(r => r.TestNumber));
            Assert.All(rows, r => Assert.Equal(SerialNumber.ToString(), r.Machine));
            // TimeStamp 1700000000 of the first result must be stored as this DateTime, and RH
            // 4550 as 45.5, that is, divided by 100.
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), rows[0].TestDateTime);
            Assert.Equal(45.5, rows[0].RH);
            // The counts of the first log alone, in CountIndex order, must equal the eight values
            // sent.
            List<CountRow> counts = CountRow.Read(db, "[CountIndex]").Where(c => c.ForeignID == rows[0].ID).ToList();
            Assert.Equal(new[] { 8000, 2000, 130, 40, 20, 5, 1, 0 }, counts.Select(c => c.CountValue));
            // One batch of results gives one CSV file with its .cnt and .rdy files.
            Assert.Single(Files("*.csv"));
            Assert.Single(Files("*.cnt"));
            Assert.Single(Files("*.rdy"));
            // The stored results are passed on once to status, as one collection for the machine,
            // and once to live update.
            StatusCollection collection = Assert.Single(status.All<StatusCollection>());
            Assert.Equal(SerialNumber.ToString(), collection.ID);
            Assert.Equal(new[] { 7, 8 }, collection.Results.Select(r => r.TestNumber));
            Assert.Equal(2, Assert.Single(liveUpdate.All<DatabaseNewResults>()).Results.Count);

            // A full download on the next connect repeats the same results.
            Send(TwoResults());

            // Nothing is added this time: still 2 logs and 16 counts (2 results × 8 counts), no
            // second CSV, and no new message to status or live update.
            Assert.Equal(2, LogRow.Read(db, null).Count);
            Assert.Equal(16, CountRow.Read(db, null).Count);
            Assert.Single(Files("*.csv"));
            Assert.Single(status.All<StatusCollection>());
            Assert.Single(liveUpdate.All<DatabaseNewResults>());
        }

        [Fact]
        public void WithoutADatabaseResultsStillBecomeCsvFiles()
        {
            Start(false);

            Send(TwoResults());

            // With no SQLServer configured, no database folder is ever created.
            Assert.False(Directory.Exists(Server));
            Assert.Single(Files("*.csv"));
            // The CSV holds a header line plus one line per result, so 2 results give 3 lines.
            Assert.Equal(2, File.ReadAllLines(Files("*.csv")[0]).Length - 1);
            Assert.Single(status.All<StatusCollection>());
        }

        [Fact]
        public void ThirdPartyTableGetsOnlyResultsItDoesNotHold()
        {
            // The select uses @Machine to find the rows this machine already has; the insert gets
            // @Machine, @TestNumber, @DateTime and @TestRef for each result that is missing.
            Start(true, "SELECT [TestTime], [TestNo] FROM [ThirdParty] WHERE [Serial] = @Machine",
                "INSERT INTO [ThirdParty] ([Serial], [TestNo], [TestTime], [Ref]) VALUES (@Machine, @TestNumber, @DateTime, @TestRef)");
            IDatabaseInterface db = Database();
            db.ExecuteCommand("CREATE TABLE [ThirdParty] ([Serial] nvarchar(50), [TestNo] int, [TestTime] datetime2(7), [Ref] nvarchar(255))");
            // Prepared rows: another machine's test 7 at the first result's time, then this
            // machine's test 8 at the second result's time, 600 s later.
            db.ExecuteCommand("INSERT INTO [ThirdParty] ([Serial], [TestNo], [TestTime], [Ref]) VALUES ('other', 7, @Time, 'kept')",
                new Dictionary<string, object> { { "@Time", new DateTime(2023, 11, 14, 22, 13, 20) } });
            db.ExecuteCommand("INSERT INTO [ThirdParty] ([Serial], [TestNo], [TestTime], [Ref]) VALUES (@Serial, 8, @Time, 'kept')",
                new Dictionary<string, object> { { "@Serial", SerialNumber.ToString() }, { "@Time", new DateTime(2023, 11, 14, 22, 23, 20) } });

            Send(TwoResults());

            var rows = new List<string>();
            // Sorted by TestNo, then Serial: this machine's test 7 was missing, so it is inserted
            // with Ref 7 and sorts as "4711" before "other"; test 8 was already held, so only the
            // kept row shows.
            using (IDataReader reader = db.ExecuteReader("SELECT [Serial], [TestNo], [Ref] FROM [ThirdParty] ORDER BY [TestNo], [Serial]"))
            {
                while (reader.Read())
                {
                    // Each row becomes Serial/TestNo/Ref, so the whole table compares in one
                    // assertion.
                    rows.Add(reader.GetString(0) + "/" + reader.GetInt32(1) + "/" + reader.GetString(2));
                }
            }
            // Another machine's row with the same test number and time does not hold back this machine's result.
            Assert.Equal(new[] { SerialNumber + "/7/Ref 7", "other/7/kept", SerialNumber + "/8/kept" }, rows);
        }
    }
}
