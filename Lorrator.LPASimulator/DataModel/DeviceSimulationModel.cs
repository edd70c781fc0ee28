/*
 * Simulates one device as an array of 16-bit registers that a MODBus read copies out. Property
 * setters write into the array at RegisterOffset positions: 32-bit values take two registers with
 * the high word first, and strings are packed two characters to a register. UpdateTestPercentage
 * runs on each timer tick. It advances time within the test cycle and writes the clock. At the end
 * of each cycle it takes new particle counts from HardwareSimulation, increments the test number,
 * stamps the test time, temperature and humidity, and reports to the listener. The test-state and
 * alarm methods share the status-flags register under statusFlagsMutex, and each clears only its
 * own bits.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using static Lorrator.Library.Hardware.HardwareLayout;
using Lorrator.Library.Helpers;
using Lorrator.StatusLibrary;
using System;
using System.Collections.Generic;

namespace Lorrator.LPASimulator.DataModel
{
    internal class DeviceSimulationModel
    {
        /// <summary>
        /// Zero point for the seconds-based timestamps written by SetDateTime.
        /// </summary>
        public static readonly DateTime Epoch1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Bits cleared by UpdateTestStatusFlags before it sets the new test state; alarm bits
        /// outside this mask are kept.
        /// </summary>
        private const StatusFlags TestStateFlagsMask = StatusFlags.ResultMask;

        /// <summary>
        /// Time elapsed in the current test cycle, reset to 0 when the cycle completes.
        /// </summary>
        private int millisecondsIntoTest;
        private int totalMillisecondsPerTest;
        /// <summary>
        /// Length of the window at the start of each cycle during which Ready is shown; it is
        /// derived in TestDuration.
        /// </summary>
        private int millisecondsForResultsReady;

        private uint currentTestNumber;
        private HardwareSimulation counters;
        private IConnectionListener listener;
        private StatusFlags statusFlags;

        public bool BatteryFailure { get; set; }

        /// <summary>
        /// Indexed by RegisterOffset; an offset past 122, or past 121 for a 32-bit value, throws
        /// IndexOutOfRangeException.
        /// </summary>
        private ushort[] registerValues = new ushort[123];
        private object statusFlagsMutex = new object();
        private double currentTemperature = TemperatureOK;
        private double currentRH = RHOK;

        public DeviceSimulationModel(ushort versionNumber, IConnectionListener listener)
        {
            this.listener = listener;

            UpdateUInt16(RegisterOffset.FirmwareVersion, versionNumber);
            // Must come before the start-percentage block, which reads totalMillisecondsPerTest.
            // For example, 15 s gives 15000 ms and a Ready window of 500 ms.
            TestDuration = 15;
            TestNumber = 1;
            TestReference = "Hello from Sim!";

            // The Random is static, so the first device creates it and all later devices share it.
            if (random == null) random = new Random();

            // Only start values from 1 to 89 apply. random.Next(n) returns 0 to n-1, so with 50 it
            // might pick 30, giving register 300 and 15000 * 30 / 100 = 4500 ms already elapsed.
            if (CommandLine.Instance.StartPercentage > 0 && CommandLine.Instance.StartPercentage < 90)
            {
                int startPercentage = random.Next(CommandLine.Instance.StartPercentage);
                PercentageCompletex10 = (ushort)(startPercentage * 10);
                millisecondsIntoTest = (totalMillisecondsPerTest * startPercentage) / 100;
                // Temperature and humidity are written here only on this path; otherwise those
                // registers stay 0 until the first test completes.
                SetTemperature();
                SetRH();
            }
            else PercentageCompletex10 = 0;

            // The test cycle is under way from the start, so the first read already shows it.
            Status = Status.Testing;
            UpdateTestStatusFlags(StatusFlags.Testing);
        }

        internal void SetVersion(ushort versionNumber)
        {
            UpdateUInt16(RegisterOffset.FirmwareVersion, versionNumber);
        }

        internal void Released()
        {
            if (listener != null) listener.Released();
        }
        internal void Reserved()
        {
            if (listener != null) listener.Reserved();
        }

        /// <summary>
        /// Returns a new list, so a caller changing it does not alter the registers.
        /// </summary>
        public List<ushort> GetRegisterValues()
        {
            var list = new List<ushort>();
            list.AddRange(registerValues);
            return list;
        }

        /// <summary>
        /// Write-only. For example, 15 gives 15000 ms and 1500 ms, capped to 500; 3 gives 3000 ms
        /// and a 300 ms window.
        /// </summary>
        public ushort TestDuration
        {
            set
            {
                UpdateUInt16(RegisterOffset.TestDuration, value);
                totalMillisecondsPerTest = value * 1000;
                millisecondsForResultsReady = totalMillisecondsPerTest / 10;
                if (millisecondsForResultsReady > 500) millisecondsForResultsReady = 500;
            }
        }

        public uint SerialNumber
        {
            set
            {
                UpdateUInt32(RegisterOffset.SerialNumber, value);
            }
        }

        public uint TestNumber
        {
            get { return currentTestNumber; }
            set
            {
                currentTestNumber = value;
                UpdateUInt32(RegisterOffset.TestNumber, value);
            }
        }

        /// <summary>
        /// Sixteen characters fill eight registers.
        /// </summary>
        public string TestReference
        {
            set
            {
                UpdatePackedCharacters(RegisterOffset.TestReference, value, 16);
            }
        }

        /// <summary>
        /// Written in tenths of a percent, so 30% is stored as 300.
        /// </summary>
        public ushort PercentageCompletex10
        {
            set
            {
                UpdateUInt16(RegisterOffset.TestCompletionx10, value);
            }
        }

        private void UpdateUInt16(RegisterOffset offset, ushort val)
        {
            registerValues[(int)offset] = val;
        }

        private void UpdateUInt32(RegisterOffset offset, uint val)
        {
            int index = (int)offset;
            // High word first, so 0x00010002 is stored as registers 1 and then 2.
            registerValues[index++] = (ushort)(val >> 16);
            registerValues[index] = (ushort)(val & 0xFFFF);
        }

        /// <summary>
        /// Each register takes two characters, the first in the high byte, and covers maxLength
        /// characters in maxLength / 2 registers. Missing characters become 0 and extra ones are
        /// dropped. For example, "REF 001" fills four registers, the fourth holding '1' and 0, and
        /// the remaining four are 0.
        /// </summary>
        private void UpdatePackedCharacters(RegisterOffset offset, string text, int maxLength)
        {
            int index = (int)offset;
            for (int i = 0; i < maxLength;)
            {
                ushort val = 0;
                // The cast to ushort keeps only the low byte of the character; the low byte on the
                // next line is masked the same way.
                if (i < text.Length) val = (ushort)(text[i] << 8);
                i++;
                if (i < text.Length) val |= (ushort)(text[i] & 0xFF);
                i++;
                registerValues[index++] = val;
            }
        }

        /// <summary>
        /// The enum value is written directly as the register value.
        /// </summary>
        private Status Status
        {
            set
            {
                UpdateUInt16(RegisterOffset.StatusRegister, (ushort)value);
            }
        }

        /// <summary>
        /// The setter keeps the field and the register in step; the read-modify-write callers hold
        /// statusFlagsMutex.
        /// </summary>
        private StatusFlags StatusFlags
        {
            get => statusFlags;
            set
            {
                statusFlags = value;
                UpdateUInt16(RegisterOffset.StatusFlags, (ushort)value);
            }
        }


        /// <summary>
        /// For example, with 15000 ms tests and 1000 ms ticks, the 15th tick reaches 15000. The
        /// test completes, the elapsed time resets to 0 and Ready is shown, since 0 is below 500.
        /// On the next tick, 1000 is at least 500, so Testing is shown. A tick at least as long as
        /// the window therefore shows Ready only on the completion tick.
        /// </summary>
        internal void UpdateTestPercentage(int timerPeriodInMilliseconds)
        {
            millisecondsIntoTest += timerPeriodInMilliseconds;

            // The clock is written on every tick, and the same seconds value is reused as the test
            // time below.
            var seconds = SetDateTime(RegisterOffset.CurrentDateTime);

            double val;
            if (millisecondsIntoTest >= totalMillisecondsPerTest)
            {
                int[] countList;
                // The HardwareSimulation constructor has already run one Update, so on the first
                // completion its counts are used as they are; later completions call Update.
                if (counters == null)
                {
                    counters = new HardwareSimulation();
                    countList = counters.Counts;
                }
                else countList = counters.Update();
                if (listener != null) listener.Counts(countList);
                TestNumber++;
                // A value of 0 makes SetDateTime write TimestampHelper.BatteryFailureValue instead
                // of the time.
                if (BatteryFailure) SetDateTime(RegisterOffset.TestDateTime, 0);
                else SetDateTime(RegisterOffset.TestDateTime, seconds);
                SetTemperature();
                SetRH();
                // Eight counts are written from ParticleCounts onward, each taking two registers.
                var list = counters.Counts;
                var itemOffset = RegisterOffset.ParticleCounts;
                foreach (var item in list)
                {
                    UpdateUInt32(itemOffset, (uint)item);
                    itemOffset += 2;
                }
                // Any time past the test length is dropped rather than carried into the next
                // cycle.
                millisecondsIntoTest = 0;
            }

            // For example, 4500 / 15000 * 100 gives 30.0.
            val = ((double)millisecondsIntoTest * 100) / totalMillisecondsPerTest;
            // With a limit other than 100, the value is truncated to a whole percent and capped.
            // For example, with a limit of 80, 93.3 becomes 80 and register 800. With 100, the
            // fraction is kept, so 33.3 gives 333.
            if (CommandLine.Instance.MaxPercentage != 100)
            {
                int newValue = (int)val;
                int max = CommandLine.Instance.MaxPercentage;
                if (newValue > max) val = max;
                else val = newValue;
            }
            PercentageCompletex10 = (ushort)(val * 10);
            if (listener != null) listener.Percentage((int)val);

            // The device shows Testing while a test runs; in the early window of each cycle after
            // the first completed test it shows Ready with the new result.
            if (counters != null && millisecondsIntoTest < millisecondsForResultsReady)
            {
                Status = Status.Ready;
                UpdateTestStatusFlags(StatusFlags.ResultValid | StatusFlags.ResultNew | StatusFlags.Complete);
            }
            else
            {
                Status = Status.Testing;
                UpdateTestStatusFlags(StatusFlags.Testing);
            }
        }

        /// <summary>
        /// Only the bits in TestStateFlagsMask are replaced, so alarm flags set by the methods
        /// below survive test-state changes.
        /// </summary>
        private void UpdateTestStatusFlags(StatusFlags flags)
        {
            lock (statusFlagsMutex)
            {
                var current = StatusFlags;
                current = current & ~TestStateFlagsMask;
                current = current | flags;
                StatusFlags = current;
            }
        }

        /// <summary>
        /// High sets both count bits, and any other value clears them. It also changes the humidity
        /// base, which SetRH reads at the next test completion.
        /// </summary>
        public void UpdateCountAlarm(HardwareAlarm.AlarmType alarm)
        {
            lock (statusFlagsMutex)
            {
                var current = StatusFlags;
                current = current & ~StatusFlags.AlarmLowCount & ~StatusFlags.AlarmHighCount;
                switch (alarm)
                {
                    case HardwareAlarm.AlarmType.Low:
                        current = current | StatusFlags.AlarmLowCount;
                        currentRH = RHWarning;
                        break;
                    case HardwareAlarm.AlarmType.High:
                        current = current | StatusFlags.AlarmHighCount | StatusFlags.AlarmLowCount;
                        currentRH = RHAlarm;
                        break;
                    default:
                        currentRH = RHOK;
                        break;
                }
                StatusFlags = current;
            }
        }

        /// <summary>
        /// Sets only the water flags, with High setting both; no simulated reading changes.
        /// </summary>
        public void UpdateWaterAlarm(HardwareAlarm.AlarmType alarm)
        {
            lock (statusFlagsMutex)
            {
                var current = StatusFlags;
                current = current & ~StatusFlags.AlarmLowWater & ~StatusFlags.AlarmHighWater;
                switch (alarm)
                {
                    case HardwareAlarm.AlarmType.Low:
                        current = current | StatusFlags.AlarmLowWater;
                        break;
                    case HardwareAlarm.AlarmType.High:
                        current = current | StatusFlags.AlarmHighWater | StatusFlags.AlarmLowWater;
                        break;
                }
                StatusFlags = current;
            }
        }

        /// <summary>
        /// Changes the temperature base together with the flags; the register itself changes only
        /// at the next test completion, when SetTemperature runs.
        /// </summary>
        public void UpdateTemperatureAlarm(HardwareAlarm.AlarmType alarm)
        {
            lock (statusFlagsMutex)
            {
                var current = StatusFlags;
                current = current & ~StatusFlags.AlarmLowTemperature & ~StatusFlags.AlarmHighTemperature;
                double value;
                switch (alarm)
                {
                    case HardwareAlarm.AlarmType.Low:
                        current = current | StatusFlags.AlarmLowTemperature;
                        value = TemperatureWarning;
                        break;
                    case HardwareAlarm.AlarmType.High:
                        current = current | StatusFlags.AlarmHighTemperature | StatusFlags.AlarmLowTemperature;
                        value = TemperatureAlarm;
                        break;
                    default:
                        value = TemperatureOK;
                        break;
                }
                StatusFlags = current;
                currentTemperature = value;
            }
        }

        /// <summary>
        /// With no seconds, writes the current UTC seconds since 1970. With 0, it writes
        /// TimestampHelper.BatteryFailureValue. Any other value is written as given. Returns the
        /// value written.
        /// </summary>
        private uint SetDateTime(RegisterOffset offset, uint? seconds = null)
        {
            uint time;
            if (!seconds.HasValue) time = (uint)((DateTime.UtcNow - Epoch1970).Ticks / TimeSpan.TicksPerSecond);
            else if (seconds.Value == 0) time = TimestampHelper.BatteryFailureValue;
            else time = seconds.Value;
            UpdateUInt32(offset, time);
            return time;
        }

        /// <summary>
        /// Base values are multiplied by 100 for the x100 registers, and each range is the total
        /// random spread around that base.
        /// </summary>
        const double TemperatureOK = 25.0;
        const double TemperatureWarning = 45.0;
        const double TemperatureAlarm = 65.0;
        const int TemperatureRange = 500;
        const double RHOK = 7;
        const double RHWarning = 35;
        const double RHAlarm = 75;
        const int RHRange = 600;

        private static Random random;

        /// <summary>
        /// For example, with a base of 25.0 the result is 2500 + (0 to 499 - 250), which is 2250 to
        /// 2749.
        /// </summary>
        private void SetTemperature()
        {
            int range = random.Next(TemperatureRange);
            double value = (currentTemperature * 100) + (range - (TemperatureRange / 2));
            UpdateUInt16(RegisterOffset.Temperaturex100, (ushort)value);
        }
        /// <summary>
        /// For example, with a base of 7 the result is 700 + (0 to 599 - 300), which is 400 to 999.
        /// </summary>
        private void SetRH()
        {
            int range = random.Next(RHRange);
            double value = (currentRH * 100) + (range - (RHRange / 2));
            UpdateUInt16(RegisterOffset.RHx100, (ushort)value);
        }

        internal MODBusResponse ProcessWrite(MODBusRequest obj)
        {
            // Only a write to the command register is expected, but every write (the processor
            // also sets the clock) is acknowledged the same way, so that none goes unanswered.
            return ProcessCommand(obj);
        }

        /// <summary>
        /// Echoes the request's identifiers, range and values with Read false; no register changes.
        /// </summary>
        private MODBusResponse ProcessCommand(MODBusRequest obj)
        {
            var response = new MODBusResponse()
            {
                TransactionID = obj.TransactionID,
                Read = false,
                Type = obj.Type,
                Start = obj.Start,
                Quantity = obj.Quantity,
                UnitID = obj.UnitID,
                Values = new List<ushort>(),
            };
            // Copied into the new list, so the response does not share the request's list.
            response.Values.AddRange(obj.Values);
            return response;
        }
    }
}
