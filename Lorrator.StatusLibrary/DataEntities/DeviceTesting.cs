using System;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// Progress update for a device that is running a test.
    /// </summary>
    [Serializable]
    public class DeviceTesting : DeviceID
    {

        /// <summary>
        /// Get or set the percentage complete
        /// </summary>
        public double PercentageComplete { get; set; }
    }
}
