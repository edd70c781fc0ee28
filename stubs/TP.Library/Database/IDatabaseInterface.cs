// Replacement for the maker's TP.Library (not obtainable): the database access interface, written
// from its callers (Lorrator.Library Database/*, Lorrator.LPAView AccessDB, the Database processor).
using System.Collections.Generic;
using System.Data;

namespace TP.Library.Database
{
    /// <summary>
    /// One database reached through a supplier's connection. Every call opens its own connection;
    /// a reader keeps its connection until it is disposed.
    /// </summary>
    public interface IDatabaseInterface
    {
        /// <summary>
        /// Settings applied when the next connection opens (set after Produce).
        /// </summary>
        ConnectionParameters ConnectionParams { get; }

        /// <summary>
        /// Command timeout in seconds; 0 means no limit.
        /// </summary>
        int CommandTimeOutPeriod { get; set; }

        /// <summary>
        /// Builds SQL text with each argument written as a SQL literal: strings quoted with quotes
        /// doubled, NString quoted or NULL, VerbatimString as is, null as NULL, Guid and DateTime
        /// quoted, numbers in the invariant culture. With no arguments the text is returned as is.
        /// </summary>
        string Format(string format, params object[] args);

        /// <summary>
        /// As Format, with DateTime values written at datetime2 precision (100 ns).
        /// </summary>
        string FormatDateTime2(string format, params object[] args);

        IDataReader ExecuteReader(string commandText);

        /// <summary>
        /// Runs a query whose values are passed as named parameters (name includes its @).
        /// </summary>
        IDataReader ExecuteReader(string commandText, IDictionary<string, object> parameters);

        int ExecuteCommand(string commandText);

        /// <summary>
        /// Runs a command whose values are passed as named parameters (name includes its @).
        /// </summary>
        int ExecuteCommand(string commandText, IDictionary<string, object> parameters);
    }

    /// <summary>
    /// Connection settings that are not part of the server and database name.
    /// </summary>
    public class ConnectionParameters
    {
        public string Password { get; set; }
    }
}
