// Replacement for the maker's TP.Library (not obtainable): the part of IDatabaseInterface that every
// supplier shares (SQL literals, commands over an ADO.NET connection).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace TP.Library.Database
{
    internal abstract class DatabaseInterface : IDatabaseInterface
    {
        private ConnectionParameters connectionParams = new ConnectionParameters();

        protected DatabaseInterface()
        {
            this.CommandTimeOutPeriod = 30;
        }

        public ConnectionParameters ConnectionParams
        {
            get { return this.connectionParams; }
        }

        public int CommandTimeOutPeriod { get; set; }

        /// <summary>
        /// A new open connection to the database.
        /// </summary>
        protected abstract DbConnection OpenConnection();

        public string Format(string format, params object[] args)
        {
            return FormatLiterals(format, args, "'{0:yyyy-MM-ddTHH:mm:ss.fff}'");
        }

        public string FormatDateTime2(string format, params object[] args)
        {
            return FormatLiterals(format, args, "'{0:yyyy-MM-dd HH:mm:ss.fffffff}'");
        }

        private static string FormatLiterals(string format, object[] args, string dateTimeFormat)
        {
            if ((args == null) || (args.Length == 0))
            {
                return format;
            }
            return string.Format(CultureInfo.InvariantCulture, format, args.Select(a => (object)Literal(a, dateTimeFormat)).ToArray());
        }

        private static string Literal(object value, string dateTimeFormat)
        {
            if (value == null)
            {
                return "NULL";
            }
            if (value is VerbatimString)
            {
                return ((VerbatimString)value).Text;
            }
            if (value is NString)
            {
                return Literal(((NString)value).TextString, dateTimeFormat);
            }
            if (value is string)
            {
                return "'" + ((string)value).Replace("'", "''") + "'";
            }
            if (value is Guid)
            {
                return "'" + ((Guid)value).ToString("D") + "'";
            }
            if (value is DateTime)
            {
                return string.Format(CultureInfo.InvariantCulture, dateTimeFormat, value);
            }
            if (value is bool)
            {
                return ((bool)value) ? "1" : "0";
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            if ((value is double) || (value is float))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public virtual IDataReader ExecuteReader(string commandText)
        {
            return ExecuteReader(commandText, null);
        }

        /// <summary>
        /// The reader closes the connection when it is disposed.
        /// </summary>
        public virtual IDataReader ExecuteReader(string commandText, IDictionary<string, object> parameters)
        {
            DbConnection connection = OpenConnection();
            try
            {
                return CreateCommand(connection, commandText, parameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public virtual int ExecuteCommand(string commandText)
        {
            return ExecuteCommand(commandText, null);
        }

        public virtual int ExecuteCommand(string commandText, IDictionary<string, object> parameters)
        {
            using (DbConnection connection = OpenConnection())
            {
                using (DbCommand command = CreateCommand(connection, commandText, parameters))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        private DbCommand CreateCommand(DbConnection connection, string commandText, IDictionary<string, object> parameters)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = commandText;
            command.CommandTimeout = this.CommandTimeOutPeriod;
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    DbParameter p = command.CreateParameter();
                    p.ParameterName = parameter.Key;
                    p.Value = parameter.Value ?? DBNull.Value;
                    command.Parameters.Add(p);
                }
            }
            return command;
        }
    }
}
