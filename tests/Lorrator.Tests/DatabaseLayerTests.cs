/*
 * Exercises the LPA database layer against a new database for each test: creating it at the
 * scripted version, updating an older one on open, and writing, reading, updating and deleting log
 * and count rows through the row classes' generated SQL. xUnit builds a new instance per test and
 * calls Dispose after it. So every test gets its own temporary server folder, and Dispose removes
 * that folder with everything created in it. Rows always come from AddResult, so the read-back
 * tests compare against one known log row with two count rows. The last test reads the same data
 * through LogDataContext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Lorrator.Library.Database;
using Mono.Data.Sqlite;
using TP.Library.Database;
using Xunit;

namespace Lorrator.Tests
{
    public class DatabaseLayerTests : IDisposable
    {
        /// <summary>
        /// The version the update script brings a database to.
        /// </summary>
        private const int LatestVersion = 17;

        /// <summary>
        /// A unique folder under the temp path, so tests never share a database; format N gives 32
        /// hex digits without dashes, which is fine in a file name.
        /// </summary>
        private readonly string server = Path.Combine(Path.GetTempPath(), "lorrator-db-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The check is needed because a test that fails before creating the database leaves no
            // folder, and Directory.Delete throws on a missing one.
            if (Directory.Exists(server))
            {
                Directory.Delete(server, true);
            }
        }

        /// <summary>
        /// Opens database LPA in this test's folder, or creates it; created tells the test which of
        /// the two happened.
        /// </summary>
        private IDatabaseInterface OpenOrCreate(out bool? created)
        {
            return LPADatabaseFactory.OpenOrCreateDatabase(new ServerDatabaseName(server, "LPA"), 15, true, out created);
        }

        private static int StoredVersion(IDatabaseInterface db)
        {
            // Version_Table is expected to hold one row; asserting on Read fails the test on an
            // empty table instead of letting GetInt32 throw.
            using (IDataReader reader = db.ExecuteReader("SELECT [VersionNumber] FROM [dbo].[Version_Table]"))
            {
                Assert.True(reader.Read());
                return reader.GetInt32(0);
            }
        }

        [Fact]
        public void NewDatabaseIsCreatedAtTheLatestVersionAndThenOpened()
        {
            bool? created;
            IDatabaseInterface db = OpenOrCreate(out created);

            Assert.True(created);
            Assert.Equal(LatestVersion, StoredVersion(db));

            // Opening the same folder a second time must find the database just made, so created
            // comes back false.
            OpenOrCreate(out created);
            Assert.False(created);
        }

        [Fact]
        public void DatabaseAtTheEarliestVersionIsUpdatedOnOpen()
        {
            bool? created;
            IDatabaseInterface db = OpenOrCreate(out created);
            // Rewinds the stored version by hand, so the next open sees an older database and must
            // bring it up to LatestVersion.
            db.ExecuteCommand("UPDATE [dbo].[Version_Table] SET [VersionNumber] = 16");

            db = OpenOrCreate(out created);

            Assert.False(created);
            Assert.Equal(LatestVersion, StoredVersion(db));
        }

        private static LogRow AddResult(IDatabaseInterface db, out List<CountRow> counts)
        {
            // The extra 1234567 ticks add a fractional second, so the round trip shows whether the
            // stored time keeps full tick precision; the apostrophe in TestRef checks that the
            // generated SQL quotes text values.
            var log = new LogRow(Guid.NewGuid())
            {
                Machine = "1234", TestNumber = 42, Type = 5, TestDateTime = new DateTime(2024, 5, 6, 7, 8, 9).AddTicks(1234567),
                TestRef = "Tank 'A'", RH = 45.5, Temperature = 21.25,
            };
            // Two counts are tied to the log by ForeignID, one with an ISO value and one with ISO
            // null, so both the filled and the empty column are read back.
            counts = new List<CountRow>
            {
                new CountRow { ForeignID = log.ID, CountType = CountRow.CountRowType.Total, CountIndex = 0, CountValue = 3000, ISO = 12 },
                new CountRow { ForeignID = log.ID, CountType = CountRow.CountRowType.Stage1, CountIndex = 1, CountValue = 7, ISO = null },
            };
            // The log's insert comes first in the batch, ahead of the counts that refer to its ID,
            // and the whole batch goes to the database in one ExecuteCommand.
            db.ExecuteCommand(log.AddRowSQL(db) + string.Concat(counts.Select(c => c.AddRowSQL(db))));
            return log;
        }

        [Fact]
        public void LogAndCountRowsReadBackWithTheirValues()
        {
            bool? created;
            IDatabaseInterface db = OpenOrCreate(out created);
            List<CountRow> counts;
            LogRow log = AddResult(db, out counts);

            // Read with null returns every row, and Assert.Single also proves that AddResult
            // inserted exactly one log.
            LogRow read = Assert.Single(LogRow.Read(db, null));
            Assert.Equal(log.ID, read.ID);
            Assert.Equal(log.Machine, read.Machine);
            Assert.Equal(log.TestNumber, read.TestNumber);
            Assert.Equal(log.Type, read.Type);
            Assert.Equal(log.TestDateTime, read.TestDateTime);
            Assert.Equal(log.TestRef, read.TestRef);
            // NASClass is never set in AddResult, so it must come back null.
            Assert.Null(read.NASClass);
            Assert.Equal(log.RH, read.RH);
            Assert.Equal(log.Temperature, read.Temperature);

            // Ordering by CountIndex makes the read list line up with counts by position, which
            // the loop below relies on.
            List<CountRow> readCounts = CountRow.Read(db, "[CountIndex]");
            Assert.Equal(counts.Count, readCounts.Count);
            for (int i = 0; i < counts.Count; i++)
            {
                Assert.Equal(counts[i].CountID, readCounts[i].CountID);
                Assert.Equal(log.ID, readCounts[i].ForeignID);
                Assert.Equal(counts[i].CountType, readCounts[i].CountType);
                Assert.Equal(counts[i].CountIndex, readCounts[i].CountIndex);
                Assert.Equal(counts[i].CountValue, readCounts[i].CountValue);
                Assert.Equal(counts[i].ISO, readCounts[i].ISO);
            }
        }

        [Fact]
        public void RowsAreReadUpdatedAndDeletedByTheirKeys()
        {
            bool? created;
            IDatabaseInterface db = OpenOrCreate(out created);
            List<CountRow> counts;
            LogRow log = AddResult(db, out counts);

            // A new row holding only the key; ReadRow fills in the rest from the database, and the
            // test expects true for a key that exists.
            var readLog = new LogRow(log.ID);
            Assert.True(readLog.ReadRow(db));
            Assert.Equal(log.TestRef, readLog.TestRef);

            // The value changes from 3000 to 3100, and the update SQL is built from the changed
            // object.
            counts[0].CountValue = 3100;
            db.ExecuteCommand(counts[0].UpdateRowSQL(db));
            var readCount = new CountRow(counts[0].CountID);
            Assert.True(readCount.ReadRow(db));
            Assert.Equal(3100, readCount.CountValue);

            db.ExecuteCommand(counts[1].DeleteRowSQL(db));
            // After the Stage1 count is deleted, only the Total count remains; this Read orders by
            // the column name that FullColumnName gives for the Index column.
            CountRow left = Assert.Single(CountRow.Read(db, CountRow.FullColumnName(CountRow.ColumnIndex.Index)));
            Assert.Equal(counts[0].CountID, left.CountID);
        }

        [Fact]
        public void LogDataContextQueriesLogTableRows()
        {
            bool? created;
            IDatabaseInterface db = OpenOrCreate(out created);
            List<CountRow> counts;
            LogRow log = AddResult(db, out counts);

            // The stand-in keeps database LPA as the SQLite file LPA.db in the server folder.
            using (var context = new LogDataContext(new SqliteConnection("Data Source=" + Path.Combine(server, "LPA.db"))))
            {
                // The Machine filter picks the one log AddResult wrote, and its key, time,
                // reference and humidity must match what the row classes stored.
                Log row = context.Logs.Single(l => l.Machine == "1234");
                Assert.Equal(log.ID, row.LogID);
                Assert.Equal(log.TestDateTime, row.TestDateTime);
                Assert.Equal(log.TestRef, row.TestRef);
                Assert.Equal(log.RH, row.RH);
            }
        }
    }
}
