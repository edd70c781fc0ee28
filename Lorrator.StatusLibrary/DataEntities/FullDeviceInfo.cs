using System;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// Combined snapshot of a device's identity, connection, latest counts and alarms.
    /// </summary>
    [Serializable]
    public class FullDeviceInfo
    {
        #region Properties
        /// <summary>
        /// Get or set the device ID
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Get or set the network address
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Get or set the state
        /// </summary>
        public DeviceState.ConnectionState State { get; set; }

        /// <summary>
        /// Get or set the last result time
        /// </summary>
        public DateTime? LastResultTime { get; set; }

        /// <summary>
        /// Get or set the last results TestNumber, TilePosistion, Boiling1, Boiling2, Frozen.
        /// </summary>
        public int[] Counts { get; set; }

        /// <summary>
        /// Get or set the percentage complete
        /// </summary>
        public double PercentageComplete { get; set; }

        /// <summary>
        /// Get of set the test duration
        /// </summary>
        public int TestDuration { get; set; }

        /// <summary>
        /// Get or set the contamination alarm
        /// </summary>
        public HardwareAlarm.AlarmType ContaminationAlarm { get; set; }

        /// <summary>
        /// Get or set the water alarm
        /// </summary>
        public HardwareAlarm.AlarmType WatertAlarm { get; set; }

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
        /// Get or set if battery failed
        /// </summary>
        public bool BatteryFailure { get; set; }

        #endregion
    }
}
