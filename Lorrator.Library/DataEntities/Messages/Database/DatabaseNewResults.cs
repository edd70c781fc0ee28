using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrator.Library.DataEntities.Messages.Database
{
    /// <summary>
    /// This message is sent from the client to the DatabaseService
    /// to indicate that they want new results after the provided
    /// identifier.
    /// </summary>
    [Serializable]
    public class DatabaseNewResults
    {
        /// <summary>
        /// When set, all results are requested, not only the new ones.
        /// </summary>
        public bool AllResults { get; set; }

        public uint SerialNumber { get; set; }

        public List<LogInfoUpload> Results { get; set; }
    }
}
