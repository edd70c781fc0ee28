using System;

namespace Lorrator.Library.Helpers
{
    /// <summary>
    /// Converts between DateTime and device timestamps counted in seconds since 1970 UTC.
    /// </summary>
    public class TimestampHelper
    {
        private static readonly DateTime Epoch1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        //  Any timestamps at or below this value are invalid.
        private static readonly uint InvalidTimeStamp = 1293840000;

        //  If we get a timestamp of this value, then we know the hardware has had a 'battery failure',
        //  and has reset the value to default.
        public static readonly uint BatteryFailureValue = 1262307661;

        public static DateTime Convert(uint timeStamp)
        {
            // The value is cast to long first so that multiplying by ticks cannot overflow.
            return Epoch1970 + new TimeSpan((long)timeStamp * TimeSpan.TicksPerSecond);
        }

        public static DateTime Epoch
        {
            get { return Epoch1970; }
        }

        public static uint Convert(DateTime dateTime)
        {
            // Fractions of a second are truncated. Dates before 1970 or after 2106 wrap around
            // when cast to uint.
            return (uint)((dateTime.ToUniversalTime() - Epoch1970).Ticks / TimeSpan.TicksPerSecond);
        }

        public static bool IsValidTimestamp(uint timestamp)
        {
            // Both the battery failure value and the epoch fall at or below this threshold, so
            // both count as invalid.
            return timestamp > InvalidTimeStamp;
        }
    }
}
