/*
 * Converts alarm levels to and from the display text held in shared multilingual strings. FromText
 * compares its input against the same Text values that ToText returns.
 */
using TP.Library.MultiLingual;

namespace Lorrator.StatusLibrary.Helpers
{
    [MLClassAttribute]
    public class AlarmTypeHelper
    {
        public static readonly MLString CountAlarmText = new MLString("Count");
        public static readonly MLString WaterAlarmText = new MLString("Water");
        public static readonly MLString TemperatureAlarmText = new MLString("Temperature");

        public static readonly MLString AlarmNone = new MLString("OK");
        public static readonly MLString AlarmLow = new MLString("Warning");
        public static readonly MLString AlarmHigh = new MLString("Alarm");

        /// <summary>
        /// Unknown matches no case and returns an empty string.
        /// </summary>
        public static string ToText(HardwareAlarm.AlarmType alarm)
        {
            string s = string.Empty;

            switch (alarm)
            {
                case HardwareAlarm.AlarmType.None:
                    s = AlarmNone.Text;
                    break;
                case HardwareAlarm.AlarmType.Low:
                    s = AlarmLow.Text;
                    break;
                case HardwareAlarm.AlarmType.High:
                    s = AlarmHigh.Text;
                    break;
            }
            return s;
        }

        public static HardwareAlarm.AlarmType FromText(string text)
        {
            // Defaults to High, so any text that matches neither the None text nor the Low text is
            // read as High.
            HardwareAlarm.AlarmType alarm = HardwareAlarm.AlarmType.High;

            if (text == AlarmNone.Text)
            {
                alarm = HardwareAlarm.AlarmType.None;
            }
            else if (text == AlarmLow.Text)
            {
                alarm = HardwareAlarm.AlarmType.Low;
            }
            return alarm;
        }
    }
}
