/*
 * Maps one row of Log_Table to an in-memory object, builds the SQL to insert, update or delete
 * that row, and offers static helpers that read rows back. The Guid ID is the primary key;
 * Guid.Empty means it is unset, and UpdateRowSQL, DeleteRowSQL and the instance ReadRow throw in
 * that case. String columns are held in NString wrappers exposed through TextString, and the other
 * columns in nullable fields. Every read path goes through the private static ReadRow, which maps
 * reader columns to fields by offset, so the column order of the SELECT statements, allColumns and
 * ColumnIndex must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TP.Library.Database;
using Lorrator.Library.Database;

namespace Lorrator.Library.Database
{
    /// <summary>
    /// In memory representation of row from Log_Table
    /// </summary>
	public class LogRow : BaseRow
	{
        #region DBISupport

        /// <summary>
        /// Members follow table column order, and FullColumnName uses each member's name as the
        /// column name, so renaming a member changes the generated SQL.
        /// </summary>
        public enum ColumnIndex : int
        {
            LogID,
            Machine,
            TestNumber,
            Type,
            DateTime,
            TestRef,
            NASClass,
            Volume,
            RH,
            Temperature,
            Customer,
            TestPoint,
            CustomerInfo,
        }

        /// <summary>
        /// Must equal the number of ColumnIndex members and of columns in allColumns, which is 13.
        /// </summary>
        public const int ColumnCount = 13;

        #endregion

        #region Database

        private static string tableName = "[Log_Table]";
        /// <summary>
        /// Table-qualified column list for callers that join. allColumnsWithoutTableName lists the
        /// same 13 columns in the same order and is used by AddRowSQL and Read.
        /// </summary>
        private static string allColumns = "[Log_Table].[LogID], [Log_Table].[Machine], [Log_Table].[TestNumber], [Log_Table].[Type], [Log_Table].[DateTime], [Log_Table].[TestRef], [Log_Table].[NASClass], [Log_Table].[Volume], [Log_Table].[RH], [Log_Table].[Temperature], [Log_Table].[Customer], [Log_Table].[TestPoint], [Log_Table].[CustomerInfo]";
        private static string allColumnsWithoutTableName = "[LogID], [Machine], [TestNumber], [Type], [DateTime], [TestRef], [NASClass], [Volume], [RH], [Temperature], [Customer], [TestPoint], [CustomerInfo]";

        #endregion

        #region Private storage
        
        private Guid iD;
        /// <summary>
        /// The NString fields are created up front so the string properties can use TextString
        /// without null checks.
        /// </summary>
        private NString machine = new NString();
        private int? testNumber;
        private int? type;
        private DateTime? testDateTime;
        private NString testRef = new NString();
        private NString nASClass = new NString();
        private int? volume;
        private double? rH;
        private double? temperature;
        private NString customer = new NString();
        private NString testpoint = new NString();
        private NString customerInfo = new NString();
        #endregion

        #region Constructors

        /// <summary>
        /// Leaves ID as Guid.Empty. AddRowSQL does not check the key and would use Guid.Empty as
        /// LogID.
        /// </summary>
        public LogRow()
            : base()
        {
        }

        public LogRow(Guid iD)
        {
            this.iD = iD;
        }

        #endregion

        #region Properties

        public Guid ID { get { return iD; } set { iD = value; } }
        public string Machine { get { return machine.TextString; } set { machine.TextString = value; } }
        public int? TestNumber { get { return testNumber; } set { testNumber = value; } }
        public int? Type { get { return type; } set { type = value; } }
        public DateTime? TestDateTime { get { return testDateTime; } set { testDateTime = value; } }
        public string TestRef { get { return testRef.TextString; } set { testRef.TextString = value; } }
        public string NASClass { get { return nASClass.TextString; } set { nASClass.TextString = value; } }
        public int? Volume { get { return volume; } set { volume = value; } }
        public double? RH { get { return rH; } set { rH = value; } }
        public double? Temperature { get { return temperature; } set { temperature = value; } }
        public string Customer { get { return customer.TextString; } set { customer.TextString = value; } }
        public string TestPoint { get { return testpoint.TextString; } set { testpoint.TextString = value; } }
        public string CustomerInfo { get { return customerInfo.TextString; } set { customerInfo.TextString = value; } }

        public static string AllColumns { get { return allColumns; } }
        public static string TableName { get { return tableName; } }
        public static string PrimaryKey { get { return "[LogID]"; } }

        #endregion

        #region Database Methods

        /// <summary>
        /// Returns the statement text without running it. Values {2} to {14} follow the order of
        /// allColumnsWithoutTableName, starting with ID, and the trailing newline lets several
        /// statements be joined into one batch.
        /// </summary>
        public override string AddRowSQL(IDatabaseInterface db)
        {
            return db.FormatDateTime2(
                "INSERT INTO {0} ({1}) VALUES ({2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14});\n",
                new VerbatimString(tableName),
                new VerbatimString(allColumnsWithoutTableName),
                ID, Machine, TestNumber, Type, TestDateTime, TestRef, NASClass, Volume, RH, Temperature, Customer, TestPoint, CustomerInfo);
        }

        /// <summary>
        /// Deletes by LogID only; the other field values play no part.
        /// </summary>
        public override string DeleteRowSQL(IDatabaseInterface db)
        {
            // Delete this row of data
            if (iD == Guid.Empty)
            {
                throw new Exception("DeleteRowSQL in LogRow primary key has not been initialised.");
            }
            else
            {
                return db.Format("DELETE FROM {0} WHERE [LogID]={1};",
                    new VerbatimString(tableName),
                    ID);
            }
        }

        /// <summary>
        /// Every non-key column is set from the current properties, including ones left null, and
        /// the row is matched on LogID ({13}).
        /// </summary>
        public override string UpdateRowSQL(IDatabaseInterface db)
        {
            // Update data into existing items in the database
            if (iD == Guid.Empty)
            {
                throw new Exception("UpdateRowSQL in LogRow has uninitialised primary key.");
            }
            else
            {
                return db.FormatDateTime2(
                    "UPDATE {0} SET " +
                    "[Machine] = {1} " +
                    ",[TestNumber] = {2} " +
                    ",[Type] = {3} " +
                    ",[DateTime] = {4} " +
                    ",[TestRef] = {5} " +
                    ",[NASClass] = {6} " +
                    ",[Volume] = {7} " +
                    ",[RH] = {8} " +
                    ",[Temperature] = {9} " +
                    ",[Customer] = {10} " +
                    ",[TestPoint] = {11} " +
                    ",[CustomerInfo] = {12} " +
                    "WHERE [LogID] = {13};\n"
                    , new VerbatimString(tableName),
                    Machine, TestNumber, Type, TestDateTime, TestRef, NASClass, Volume, RH, Temperature, Customer, TestPoint, CustomerInfo,
                    ID);
            }
        }

        /// <summary>
        /// Reloads this object's non-key fields from the database. It returns false and leaves the
        /// fields unchanged when no row has this ID.
        /// </summary>
        public bool ReadRow(IDatabaseInterface db)
        {
            if (iD == Guid.Empty) {
                throw new Exception("ReadRow in LogRow has uninitialised primary key.");
            }
            bool rowFound = false;
            // This SELECT leaves out LogID, so Machine is column 0; that is why -1 is passed as
            // the start index below.
            string statement = db.Format("SELECT [Machine],[TestNumber],[Type],[DateTime],[TestRef],[NASClass],[Volume],[RH],[Temperature],[Customer],[TestPoint],[CustomerInfo] FROM {0} WHERE [LogID]={1}", new VerbatimString(tableName), iD);
            IDataReader reader = db.ExecuteReader(statement);
            if (reader != null) {
                if (reader.Read()) {
                    ReadRow(this, reader, -1);
                    rowFound = true;
                }
                reader.Dispose();
            }
            return rowFound;
		}
        
        /// <summary>
        /// Reads the 12 non-key columns, with Machine at startIndex + 1 and CustomerInfo at
        /// startIndex + 12. With startIndex -1, Machine is column 0; with 0, as in Read where LogID
        /// is column 0, Machine is column 1. A DBNull column sets the field to null; otherwise the
        /// typed getter is used, so the column types must match (string, int, DateTime, double).
        /// </summary>
        private static void ReadRow(LogRow logRow, IDataReader reader, int startIndex)
        {
            if (reader.IsDBNull(0 + 1 + startIndex)) { logRow.Machine = null; } else { logRow.Machine = reader.GetString(0 + 1 + startIndex); }
			if (reader.IsDBNull(1 + 1 + startIndex)) { logRow.testNumber = null; } else { logRow.testNumber = (int?)reader.GetInt32(1 + 1 + startIndex); }
			if (reader.IsDBNull(2 + 1 + startIndex)) { logRow.type = null; } else { logRow.type = (int?)reader.GetInt32(2 + 1 + startIndex); }
			if (reader.IsDBNull(3 + 1 + startIndex)) { logRow.testDateTime = null; } else { logRow.testDateTime = (DateTime?)reader.GetDateTime(3 + 1 + startIndex); }
			if (reader.IsDBNull(4 + 1 + startIndex)) { logRow.TestRef = null; } else { logRow.TestRef = reader.GetString(4 + 1 + startIndex); }
			if (reader.IsDBNull(5 + 1 + startIndex)) { logRow.NASClass = null; } else { logRow.NASClass = reader.GetString(5 + 1 + startIndex); }
			if (reader.IsDBNull(6 + 1 + startIndex)) { logRow.volume = null; } else { logRow.volume = (int?)reader.GetInt32(6 + 1 + startIndex); }
			if (reader.IsDBNull(7 + 1 + startIndex)) { logRow.rH = null; } else { logRow.rH = (double?)reader.GetDouble(7 + 1 + startIndex); }
			if (reader.IsDBNull(8 + 1 + startIndex)) { logRow.temperature = null; } else { logRow.temperature = (double?)reader.GetDouble(8 + 1 + startIndex); }
			if (reader.IsDBNull(9 + 1 + startIndex)) { logRow.Customer = null; } else { logRow.Customer = reader.GetString(9 + 1 + startIndex); }
			if (reader.IsDBNull(10 + 1 + startIndex)) { logRow.TestPoint = null; } else { logRow.TestPoint = reader.GetString(10 + 1 + startIndex); }
            if (reader.IsDBNull(11 + 1 + startIndex)) { logRow.CustomerInfo = null; } else { logRow.CustomerInfo = reader.GetString(11 + 1 + startIndex); }
        }
        
        /// <summary>
        /// For readers whose LogID sits at startIndex inside a wider row: with startIndex 5, LogID
        /// is read from column 5, Machine from 6 and CustomerInfo from 17.
        /// </summary>
        public static LogRow DataReader(IDataReader reader, int startIndex)
        {
            LogRow logRow = new LogRow(reader.GetGuid(0 + startIndex + 0));
            ReadRow(logRow, reader, startIndex);
            return logRow;
        }

        /// <summary>
        /// where and orderBy are appended as raw SQL text; for example, where "[Machine] = 'A'" and
        /// orderBy "[DateTime] DESC" add WHERE [Machine] = 'A' ORDER BY [DateTime] DESC. Returns
        /// null if the reader is null, and an empty list if no row matches.
        /// </summary>
        public static List<LogRow> Read(IDatabaseInterface db, string orderBy, string where = null)
        {
            List<LogRow> results = null;
            var sb = new System.Text.StringBuilder();
            sb.Append(db.Format("SELECT " + allColumnsWithoutTableName + " FROM " + tableName));
            if (!string.IsNullOrEmpty(where)) {
                sb.AppendFormat(" WHERE {0}", where);
            }
            if (!string.IsNullOrEmpty(orderBy)) {
                sb.AppendFormat(" ORDER BY {0}", orderBy);
            }

            IDataReader reader = db.ExecuteReader(sb.ToString());
            if (reader != null) {
                results = new List<LogRow>();
                while (reader.Read()) {
                    var row = new LogRow(reader.GetGuid(0 + 0));
                    ReadRow(row, reader, 0);
                    results.Add(row);
                }
                reader.Dispose();
            }
            return results;
        }

        /// <summary>
        /// Read only the timestamps and TestNumber columns for the specified command and its parameters
        /// </summary>
        public static List<LogRow> ReadThirdPartyCache(IDatabaseInterface db, string commandText, IDictionary<string, object> parameters = null)
        {
            // The command must return the test date-time in column 0 and the test number in column
            // 1. All other fields stay unset and ID stays Guid.Empty, so these rows cannot be
            // updated, deleted or reloaded until an ID is assigned.
            List<LogRow> results = null;
            // Any exception is swallowed: one thrown before the reader is obtained gives null, and
            // one thrown while reading gives the rows collected so far.
            try
            {
                IDataReader reader = db.ExecuteReader(commandText, parameters);
                if (reader != null)
                {
                    results = new List<LogRow>();
                    while (reader.Read())
                    {
                        var row = new LogRow();
                        if (reader.IsDBNull(0)) { row.testDateTime = null; } else { row.testDateTime = (DateTime?)reader.GetDateTime(0); }
                        if (reader.IsDBNull(1)) { row.testNumber = null; } else { row.testNumber = (int?)reader.GetInt32(1); }
                        results.Add(row);
                    }
                    reader.Dispose();
                }
            }
            catch (Exception)
            {
                // Errors are ignored
            }
            return results;
        }

        /// <summary>
        /// Has no WHERE clause, so running it removes every row of Log_Table.
        /// </summary>
        public static string DeleteAllSQL()
        {
            return string.Format("DELETE FROM {0};", tableName);
        }

        public static void DeleteAll(IDatabaseInterface db)
        {
            db.ExecuteCommand(DeleteAllSQL());
        }

        /// <summary>
        /// Produce full table-and-field name from column index
        /// e.g. [Log_Table].[LogID] where 'Log_Table' is table name
        /// and 'LogID' is field name. Table and field names
        /// are given within [ ] to allow for embedded spaces
        /// </summary>
        public static string FullColumnName(ColumnIndex column)
        {
            // For example, ColumnIndex.TestRef gives [Log_Table].[TestRef]; the enum name must
            // match the column name exactly.
            return string.Format("{0}.[{1}]", tableName, column.ToString());
		}
        #endregion
    }
}
