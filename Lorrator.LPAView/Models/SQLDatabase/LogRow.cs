/*
 * Maps rows of the Log_Table table to the ControlLogInfo held in Info. It builds INSERT text for
 * one row, reads one row by its LogID key, reads all rows with optional raw WHERE and ORDER BY
 * text, and deletes every row. Deleting or updating a single row is not supported and throws. The
 * static ReadRow does all the column-to-field mapping, using a start offset so that it fits result
 * sets whose leading columns differ. The column lists and ColumnIndex all follow the same
 * sixteen-column order, which the ordinals in ReadRow depend on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Lorrator.LPAUI.Models.DatabaseEntities;
using Lorrator.LPAView.Models.Database;
using TP.Library.Database;

namespace Lorrator.LPAView.Models.SQLDatabase
{
    class LogRow : BaseRow
    {
        #region Constants and fields

        /// <summary>
        /// Declared in the same order as the column lists below. FullColumnName uses each member's
        /// name as the column name, so renaming or reordering a member changes the SQL.
        /// </summary>
        public enum ColumnIndex
        {
            LogID, Machine, TestNumber, Type, DateTime, TestRef, ISO4, ISO6, ISO14, NAS_Class, Volume, RH, Temperature, Customer, TestPoint, CustomerInfo
        }

        /// <summary>
        /// Matches the number of ColumnIndex members and the number of columns in each list.
        /// </summary>
        public const int ColumnCount = 16;

        private static string tableName = @"[Log_Table]";
        private static string allColumns = @"[Log_Table].[LogID], [Log_Table].[Machine], [Log_Table].[TestNumber], [Log_Table].[Type], [Log_Table].[DateTime], [Log_Table].[TestRef], [Log_Table].[ISO4], [Log_Table].[ISO6], [Log_Table].[ISO14], [Log_Table].[NAS_Class], [Log_Table].[Volume], [Log_Table].[RH], [Log_Table].[Temperature], [Log_Table].[Customer], [Log_Table].[TestPoint], [Log_Table].[CustomerInfo]";
        private static string allColumnsWithoutTableName = @"[LogID], [Machine], [TestNumber], [Type], [DateTime], [TestRef], [ISO4], [ISO6], [ISO14], [NAS_Class], [Volume], [RH], [Temperature], [Customer], [TestPoint], [CustomerInfo]";

        /// <summary>
        /// Public and created with the row, so callers read and set values directly; the Guid
        /// constructor fills only its ID.
        /// </summary>
        public ControlLogInfo Info = new ControlLogInfo();

        #endregion Constants and fields

        #region Constructors

        public LogRow()
        {

        }

        public LogRow(Guid iD)
        {
            this.Info.ID = iD;
        }

        #endregion Constructors

        #region Properties

        public static string AllColumns
        {
            get { return allColumns; }
        }

        public static string TableName
        {
            get { return LogRow.tableName; }
        }

        public static string PrimaryKey
        {
            get
            {
                return "[LogID]";
            }
        }

        #endregion

        #region Query text generators

        /// <summary>
        /// Returns the SQL to add the current data in this row object to the database
        /// </summary>
        public override String AddRowSQL(IDatabaseInterface db)
        {
            // Arguments {0} and {1} are the table and the column list, and {2} to {17} are the
            // sixteen values in column order, so adding a column means adding a value at the same
            // position. A Machine without a value is passed as the text NULL, otherwise as its
            // ToString.
            return db.FormatDateTime2("INSERT INTO {0} ({1}) VALUES ({2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15}, {16}, {17});\n",
                new VerbatimString(LogRow.tableName),
                new VerbatimString(LogRow.allColumnsWithoutTableName),
                Info.ID,
                !Info.Machine.HasValue ? "NULL" : Info.Machine.ToString(),
                Info.TestNumber,
                Info.Type,
                Info.TestDateTime,
                new NString(Info.TestRef),
                Info.ISO4,
                Info.ISO6,
                Info.ISO14,
                new NString(Info.NAS_Class),
                Info.Volume,
                Info.RH,
                Info.Temperature,
                new NString(Info.Customer),
                new NString(Info.TestPoint),
                new NString(Info.CustomerInfo));
        }

        /// <summary>
        /// Deleting a single row is not supported for this table.
        /// </summary>
        public override String DeleteRowSQL(IDatabaseInterface db)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Updating a single row is not supported for this table.
        /// </summary>
        public override String UpdateRowSQL(IDatabaseInterface db)
        {
            throw new NotSupportedException();
        }

        #endregion Query text generators

        #region SQL Executers

        public bool ReadRow(IDatabaseInterface db)
        {
            // Guid.Empty means the key was never set, for example on a row built with the
            // parameterless constructor.
            if (Info.ID == Guid.Empty)
            {
                throw new Exception("ReadRow in LogRow has uninitialised primary key.");
            }

            bool foundRow = false;

            // This query leaves out LogID, so every column sits one place lower than in ReadRow's
            // layout; passing -1 below corrects for that.
            string sqlCommand = db.Format(@"SELECT [Machine],[TestNumber],[Type],[DateTime],[TestRef],[ISO4],[ISO6],[ISO14],[NAS_Class],[Volume],[RH],[Temperature],[Customer],[TestPoint],[CustomerInfo] FROM {0} WHERE [LogID]={1}",
                new VerbatimString(LogRow.tableName),
                Info.ID);

            IDataReader reader = db.ExecuteReader(sqlCommand);
            if (reader != null)
            {
                // Only the first matching row is read; the result is true only when a row was
                // found, and false when none matched or the reader was null.
                if (reader.Read())
                {
                    ReadRow(this, reader, -1);
                    foundRow = true;
                }
                reader.Dispose();
            }

            return foundRow;
        }

        /// <summary>
        /// Expects LogID at startIndex and each later column at its ColumnIndex value plus
        /// startIndex. With startIndex -1, Machine is read from ordinal 1 + -1 = 0; with 0, it is
        /// read from ordinal 1. LogID itself is not read here; callers set it through the
        /// constructor.
        /// </summary>
        static void ReadRow(LogRow logRow, IDataReader reader, int startIndex)
        {
            if (reader.IsDBNull(1 + startIndex))
            {
                logRow.Info.Machine = null;
            }
            else
            {
                // Machine is read as text and parsed, and uint.Parse throws if the text is not a
                // whole number within the uint range.
                logRow.Info.Machine = uint.Parse(reader.GetString(1 + startIndex));
            }

            if (reader.IsDBNull(2 + startIndex))
            {
                logRow.Info.TestNumber = null;
            }
            else
            {
                logRow.Info.TestNumber = reader.GetInt32(2 + startIndex);
            }

            if (reader.IsDBNull(3 + startIndex))
            {
                logRow.Info.Type = null;
            }
            else
            {
                logRow.Info.Type = reader.GetInt32(3 + startIndex);
            }

            if (reader.IsDBNull(4 + startIndex))
            {
                logRow.Info.TestDateTime = null;
            }
            else
            {
                logRow.Info.TestDateTime = reader.GetDateTime(4 + startIndex);
            }

            if (reader.IsDBNull(5 + startIndex))
            {
                logRow.Info.TestRef = null;
            }
            else
            {
                logRow.Info.TestRef = reader.GetString(5 + startIndex);
            }

            if (reader.IsDBNull(6 + startIndex))
            {
                logRow.Info.ISO4 = null;
            }
            else
            {
                logRow.Info.ISO4 = reader.GetInt32(6 + startIndex);
            }

            if (reader.IsDBNull(7 + startIndex))
            {
                logRow.Info.ISO6 = null;
            }
            else
            {
                logRow.Info.ISO6 = reader.GetInt32(7 + startIndex);
            }

            if (reader.IsDBNull(8 + startIndex))
            {
                logRow.Info.ISO14 = null;
            }
            else
            {
                logRow.Info.ISO14 = reader.GetInt32(8 + startIndex);
            }

            if (reader.IsDBNull(9 + startIndex))
            {
                logRow.Info.NAS_Class = null;
            }
            else
            {
                logRow.Info.NAS_Class = reader.GetString(9 + startIndex);
            }

            if (reader.IsDBNull(10 + startIndex))
            {
                logRow.Info.Volume = null;
            }
            else
            {
                logRow.Info.Volume = reader.GetInt32(10 + startIndex);
            }

            if (reader.IsDBNull(11 + startIndex))
            {
                logRow.Info.RH = null;
            }
            else
            {
                logRow.Info.RH = reader.GetDouble(11 + startIndex);
            }

            if (reader.IsDBNull(12 + startIndex))
            {
                logRow.Info.Temperature = null;
            }
            else
            {
                logRow.Info.Temperature = reader.GetDouble(12 + startIndex);
            }

            if (reader.IsDBNull(15 + startIndex))
            {
                logRow.Info.CustomerInfo = null;
            }
            else
            {
                logRow.Info.CustomerInfo = reader.GetString(15 + startIndex);
            }

            if (reader.IsDBNull(13 + startIndex))
            {
                logRow.Info.Customer = null;
            }
            else
            {
                logRow.Info.Customer = reader.GetString(13 + startIndex);
            }

            if (reader.IsDBNull(14 + startIndex))
            {
                logRow.Info.TestPoint = null;
            }
            else
            {
                logRow.Info.TestPoint = reader.GetString(14 + startIndex);
            }
        }

        /// <summary>
        /// Reads a row embedded in a wider result set, such as one that selects AllColumns after
        /// other columns. The GUID key is at startIndex; with startIndex 3, Temperature comes from
        /// ordinal 12 + 3 = 15.
        /// </summary>
        public static LogRow DataReader(IDataReader reader, int startIndex)
        {
            LogRow row = new LogRow(reader.GetGuid(startIndex));
            ReadRow(row, reader, startIndex);
            return row;
        }

        /// <summary>
        /// where and orderBy are appended as raw SQL text with no formatting; for example, orderBy
        /// FullColumnName(ColumnIndex.DateTime) gives ORDER BY [Log_Table].[DateTime]. Returns null
        /// if the reader is null and an empty list if no row matches.
        /// </summary>
        public static List<LogRow> Read(IDatabaseInterface db, string orderBy, string where = null)
        {
            List<LogRow> results = null;

            StringBuilder sql = new StringBuilder();
            sql.Append(db.Format(@"SELECT " + LogRow.allColumnsWithoutTableName + " FROM " + LogRow.tableName));


            if (!String.IsNullOrEmpty(where))
            {
                sql.AppendFormat(@" WHERE {0}", where);
            }

            if (!String.IsNullOrEmpty(orderBy))
            {
                sql.AppendFormat(@" ORDER BY {0}", orderBy);
            }

            string sqlCommand = sql.ToString();

            IDataReader reader = db.ExecuteReader(sqlCommand);
            if (reader != null)
            {
                results = new List<LogRow>();
                while (reader.Read())
                {
                    // Here LogID is column 0, so startIndex 0 lines each ordinal up with its
                    // ColumnIndex value.
                    LogRow row = new LogRow(reader.GetGuid(0));
                    ReadRow(row, reader, 0);
                    results.Add(row);
                }
                reader.Dispose();
            }
            return results;
        }

        public static string DeleteAllSQL()
        {
            // Gives "DELETE FROM [Log_Table];", which removes every row.
            return String.Format(@"DELETE FROM {0};", LogRow.tableName);
        }

        public static void DeleteAll(IDatabaseInterface db)
        {
            db.ExecuteCommand(LogRow.DeleteAllSQL());
        }

        /// <summary>
        /// Qualifies a column with the table name; for example, ColumnIndex.ISO4 gives
        /// [Log_Table].[ISO4].
        /// </summary>
        public static string FullColumnName(ColumnIndex column)
        {
            // tableName already holds its brackets.
            return String.Format("{0}.[{1}]", LogRow.tableName, column.ToString());
        }

        #endregion SQL Executers
    }

}
