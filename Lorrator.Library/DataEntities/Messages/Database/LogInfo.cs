/*
 * Carries one logged test record: the test number, the state, an array of counts, relative
 * humidity, temperature, test mode flags, test time, flow and LED level. All of these are plain
 * settable properties with no validation, and this type does not fix the length of Count.
 */
using System;

namespace Lorrator.Library.DataEntities.Messages.Database
{
    [Serializable]
    public class LogInfo
    {
        public int TestNumber
        {
            get;
            set;
        }

        public int State
        {
            get;
            set;
        }

        public int[] Count
        {
            get;
            set;
        }

        public int RH
        {
            get;
            set;
        }

        public int Temperature
        {
            get;
            set;
        }

        public uint TestMode
        {
            get;
            set;
        }

        public int TestTime
        {
            get;
            set;
        }

        public int Flow
        {
            get;
            set;
        }

        public int LEDLevel
        {
            get;
            set;
        }
    }
}
