using System;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// Latest results and alarm levels reported for one device.
    /// </summary>
    [Serializable]
    public class DeviceStatus : DeviceID
    {
        #region Properties

        /// <summary>
        /// Get or set the last result time
        /// </summary>
        public DateTime? LastResultTime { get; set; }

        /// <summary>
        /// Get or set the last results TestNumber, TilePosistion, Boiling1, Boiling2, Frozen.
        /// </summary>
        public int[] Counts { get; set; }

        /// <summary>
        /// Get or set the contamination alarm
        /// </summary>
        public HardwareAlarm.AlarmType CountAlarm { get; set; }

        /// <summary>
        /// Get or set the water alarm
        /// </summary>
        public HardwareAlarm.AlarmType WaterAlarm { get; set; }

        /// <summary>
        /// Get or set the temperature alarm
        /// </summary>
        public HardwareAlarm.AlarmType TemperatureAlarm { get; set; }

        /// <summary>
        /// Get or set the temperature (C)
        /// </summary>
        public double Temperature { get; set; }

        /// <summary>
        /// Get or set the Rh (%)
        /// </summary>
        public double RH { get; set; }

        /// <summary>
        /// Get or set battery failure
        /// </summary>
        public bool BatteryFailure { get; set; }

        #endregion
    }
}
