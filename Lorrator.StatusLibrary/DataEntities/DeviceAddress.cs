using System;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// Network address of a device, with the test duration carried alongside.
    /// </summary>
    [Serializable]
    public class DeviceAddress : DeviceID
    {
        #region Properties
        /// <summary>
        /// Get or set the device's address
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// The test duration time.  Set only if the device is testing.
        /// </summary>
        public int TestDuration { get; set; }
        #endregion
    }
}
