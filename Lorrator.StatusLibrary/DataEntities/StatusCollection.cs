using System;
using System.Collections.Generic;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// Result history for one device; the other type the protocol handler can build.
    /// </summary>
    [Serializable]
    public class StatusCollection : DeviceID
    {
        #region static

        /// <summary>
        /// The maximum number of results to save
        /// </summary>
        public static readonly int MaxResults = 100;

        #endregion

        #region Properties

        /// <summary>
        /// Get or set the results
        /// </summary>
        public List<StatusResult> Results { get; set; }

        #endregion
    }
}
