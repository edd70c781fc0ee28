using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using TP.Library.Database;

namespace Lorrator.Library.Database
{
	/// <summary>
	/// One row of the count table. Its primary key is CountID, and a Guid.Empty key means the row
	/// has not been saved or loaded yet.
	/// </summary>
	public class CountRow : BaseRow
	{
		#region Column Index

		/// <summary>
		/// Values are written and read as a single byte, so any new member must stay within 0 to
		/// 255.
		/// </summary>
		public enum CountRowType
		{
			Total = 0,
			Stage1 = 1,
			Stage2 = 2,
			Stage3 = 3,
		}

		public enum ColumnIndex
		{
			/// <summary>
			/// Members follow the column order used by the SELECT and INSERT lists, from ID at 0 to
			/// ISO at 5.
			/// </summary>
			ID, ForeignID, Type, Index, Value, ISO
		}

		#endregion

		#region Table 'constants'

		// Table name and columns
		private static string tableName = "[Count_Table]";
		/// <summary>
		/// Matches the six columns in allColumns. It must change if a column is added.
		/// </summary>
		public const int ColumnCount = 6;

		// Create a specific list of all columns without table name as this is often always needed
		private static string allColumns = @"[Count_Table].[CountID], [Count_Table].[ForeignID], " +
			"[Count_Table].[CountType], [Count_Table].[CountIndex], " +
			"[Count_Table].[CountValue], [Count_Table].[ISO]";

		private static string allColumnsWithoutTableName = @"[CountID], [ForeignID], [CountType], " +
			"[CountIndex], [CountValue], [ISO]";

		#endregion

		#region Variables

		public Guid CountID { get; set; }
		public Guid ForeignID { get; set; }
		public CountRowType CountType { get; set; }
		public int CountIndex { get; set; }
		public int CountValue { get; set; }
		public int? ISO { get; set; }
		NString nASClass = new NString();

		public string NASClass
		{
			get { return nASClass.TextString; }
			set { nASClass.TextString = value; }
		}

		#endregion

		#region Class creation

		/// <summary>
		/// Create an empty CountRow, with default values.
		/// </summary>
		public CountRow()
		{
		}

		/// <summary>
		/// Create a CountRow from sensible values.
		/// </summary>
		public CountRow(Guid ID)
		{
			CountID = ID;
		}

		#endregion

		#region CRUD operations

		public override string AddRowSQL(IDatabaseInterface db)
		{
			// The new key is stored on the object before the SQL is built. Calling this again
			// reuses the same key instead of generating another.
			if (CountID == Guid.Empty)
			{
				// If not set by user, allocate new unique key in database
				CountID = Guid.NewGuid();
			}

			// ISO is nullable and is passed to the formatter as it stands.
			return db.FormatDateTime2("INSERT INTO {0} ({1}) VALUES ({2}, {3}, {4}, {5}, {6}, {7});\n",
				new VerbatimString(tableName),
				new VerbatimString(allColumnsWithoutTableName),
				CountID,
				ForeignID,
				(byte)CountType,
				CountIndex,
				CountValue,
				ISO
				);
		}

		public override string DeleteRowSQL(IDatabaseInterface db)
		{
			// Delete this row of data
			if (CountID == Guid.Empty)
			{
				throw new Exception("DeleteRowSQL in CountRow primary key has not been initialised.");
			}
			else
			{
				return db.Format("DELETE FROM {0} WHERE [CountID]={1};",
					new VerbatimString(tableName),
					CountID
					);
			}
		}

		public override string UpdateRowSQL(IDatabaseInterface db)
		{
			// Update data into existing items in the database
			if (CountID == Guid.Empty)
			{
				throw new Exception("UpdateRowSQL in CountRow has uninitialised primary key.");
			}
			else
			{
				return db.Format(
					"UPDATE {0} SET " +
					"[ForeignID] = {1} " +
					",[CountType] = {2} " +
					",[CountIndex] = {3} " +
					",[CountValue] = {4} " +
					",[ISO] = {5} " +
					"WHERE [CountID] = {6};\n"
					, new VerbatimString(tableName),
					ForeignID,
					(byte)CountType,
					CountIndex,
					CountValue,
					ISO,
					CountID);
			}
		}

		public bool ReadRow(IDatabaseInterface db)
		{
			if (CountID == Guid.Empty)
			{
				throw new Exception("ReadRow in CountRow has uninitialised primary key.");
			}
			else
			{
				IDataReader reader = null;
				bool wasFound = false;

				// Simple SELECT statement based on the primary key
				string sql = db.Format(
					@"SELECT [ForeignID],[CountType],[CountIndex],[CountValue],[ISO] " +
					@"FROM {0} " +
					@"WHERE [CountID]={1}",
					new VerbatimString(tableName),
					CountID);

				reader = db.ExecuteReader(sql);
				if (reader != null)
				{
					if (reader.Read())
					{
						// At most we should have one record returned, we only have to transform one record
						ReadRow(this, reader, -1);
						// Only the first record is transformed, and any further rows are ignored.
						wasFound = true;
					}

					// Tidy up and release allocated resources
					reader.Dispose();
				}
				// This is false when the reader is null or no row matched the key.
				return wasFound;
			}
		}

		#endregion

		#region Database access helpers

		/// <summary>
		/// Transform the data in the current record of an IDataReader into a CountRow object.
		/// </summary>
		/// <param name="count">Result will be placed in this object</param>
		/// <param name="startIndex">Column number to start processing. Specify -1 if column zero is our first column.</param>
		private static void ReadRow(CountRow count, IDataReader reader, int startIndex)
		{
			// This is what we've specified when producing our table of results
			count.ForeignID = reader.GetGuid(1+startIndex);
			// Read as a byte to match the (byte) cast used when writing.
			count.CountType = (CountRowType)reader.GetByte(2+startIndex);
			count.CountIndex = reader.GetInt32(3 + startIndex);
			count.CountValue = reader.GetInt32(4 + startIndex);
			// A database NULL becomes a null ISO rather than raising an exception.
			count.ISO = reader.IsDBNull(5 + startIndex) ? (int?)null : reader.GetInt32(5 + startIndex);
		}

		/// <summary>
		/// startIndex must point at the CountID column, and the other five columns must follow it
		/// in order.
		/// </summary>
		public static CountRow DataReader(IDataReader reader, int startIndex)
		{
			CountRow countRow = new CountRow(reader.GetGuid(startIndex));
			ReadRow(countRow, reader, startIndex);
			return countRow;
		}

		/// <summary>
		/// Construct a list of objects from all records in a table.
		/// </summary>
		/// <param name="db">Interface to database</param>
		/// <param name="orderBy">How to sort results (e.g. "[Name] DESC"). Specify as empty string for no ordering.</param>
		public static List<CountRow> Read(IDatabaseInterface db, string orderBy)
		{
			// This stays null when the reader could not be obtained. A query with no rows returns
			// an empty list instead.
			List<CountRow> counts = null;

			string sql = db.Format(
				"SELECT " + allColumnsWithoutTableName + " FROM " + tableName);

			// Optionally add a requested sorted order so that results might be displayed sorted in place
			if (!string.IsNullOrEmpty(orderBy))
			{
				// orderBy is appended verbatim, so it must already be valid SQL.
				sql = sql + " ORDER BY " + orderBy;
			}

			IDataReader reader = db.ExecuteReader(sql);
			if (reader != null)
			{
				counts = new List<CountRow>();

				while (reader.Read())
				{
					CountRow count = new CountRow(reader.GetGuid(0));
					ReadRow(count, reader, 0);
					counts.Add(count);
				}

				reader.Dispose();
			}

			return counts;
		}

		/// <summary>
		/// Return a SQL string to delete all count entries.
		/// </summary>
		public static string DeleteAllSQL()
		{
			// Delete all records
			return string.Format("DELETE FROM {0};", tableName);
		}

		public static void DeleteAll(IDatabaseInterface db)
		{
			db.ExecuteCommand(DeleteAllSQL());
		}

		#endregion

		public static string FullColumnName(ColumnIndex column)
		{
			// ColumnIndex follows the order of allColumns, e.g. Index gives [Count_Table].[CountIndex].
			return allColumns.Split(',')[(int)column].Trim();
		}
	}
}
