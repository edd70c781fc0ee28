using System;
using System.Collections.Generic;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// Full device record plus its result history; this is one of the two types the protocol
    /// handler can build.
    /// </summary>
    [Serializable]
    public class DeviceInformation
    {
        #region Properties

        /// <summary>
        /// Get or set the full device information
        /// </summary>
        public FullDeviceInfo FullInfo { get; set; }

        /// <summary>
        /// Get or set the collection of previous results
        /// </summary>
        public List<StatusResult> PreviousResults { get; set; }

        /// <summary>
        /// Get or set the last disconnected time
        /// </summary>
        public DateTime? DisconnectedTime { get; set; }
        #endregion
    }
}
