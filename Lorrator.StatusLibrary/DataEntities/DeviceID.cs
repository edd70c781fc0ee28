using System;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// Base record identifying a device by its ID string.
    /// </summary>
    [Serializable]
    public class DeviceID
    {
        #region Properties

        /// <summary>
        /// Get or set the device ID
        /// </summary>
        public string ID { get; set; }

        #endregion
    }
}
