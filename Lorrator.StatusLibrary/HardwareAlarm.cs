/*
 * Pairs one kind of monitored hardware with an alarm level; the hardware kind is fixed at
 * construction, while the alarm level can be changed afterwards through the public setter.
 */
namespace Lorrator.StatusLibrary
{
    public class HardwareAlarm
    {

        #region Constructors

        /// <summary>
        /// Starts with no alarm, so a new instance reports AlarmType.None until Alarm is set.
        /// </summary>
        public HardwareAlarm(HardwareType hardware)
        {
            Hardware = hardware;
            Alarm = AlarmType.None;
        }

        public HardwareAlarm(HardwareType hardware, AlarmType alarm)
        {
            Hardware = hardware;
            Alarm = alarm;
        }
        #endregion

        public enum HardwareType
        {
            Contamination,
            Water,
            Temperature,
            Battery
        }

        public enum AlarmType
        {
            None,
            Low,
            High,
            Unknown
        }

        #region

        public HardwareType Hardware { get; private set; }

        public AlarmType Alarm { get; set; }

        #endregion    
    }
}
