/*
 * Keeps a local copy of one device's 123 registers and decodes them into test state. Values read
 * from the device enter through UpdateRegisters. Normal then checks the status register and
 * refreshes a private DeviceModel with the serial number, test number, reference, timestamps and
 * alarm flags. When the completion progress changes and the device flags a new result, Normal also
 * reads the particle counts and the environmental values. Writes go the other way:
 * ProcessWriteActions drains queued actions, binds new values into registers and sets NeedToWrite,
 * and ChangedRegisters then returns the first contiguous block whose local values differ from
 * their reference values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

using static Lorrator.Library.Hardware.HardwareLayout;
using Lorrator.StatusLibrary;
using TP.Library.Threading;
using Lorrator.Library.Helpers;
using Lorrator.MODTCP.MODTCPProcessor.Control.WriteMessages;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    /// <summary>
    /// Each instance holds its own register array, decoded model and write queue, and all decoding
    /// reads registers by RegisterOffset index.
    /// </summary>
    class DeviceInfo
    {
        /// <summary>
        /// Size of HWRegisters. Every RegisterOffset used below must fall inside it, plus one more
        /// register for two-register values, seven more for the test reference and fifteen more for
        /// the counts.
        /// </summary>
        const int numberOfRegisters = 123;
        /// <summary>
        /// Set by CheckTestStatus from the Testing bit of the status register on each Normal call.
        /// </summary>
        public bool TestInProgress
        {
            get;
            private set;
        }
        /// <summary>
        /// Highest timestamp accepted by UpdateLatestDownloadedTimeStampAndTestNumber; it stays
        /// null until the first call.
        /// </summary>
        public uint? LatestDownloadedTimeStamp { get; private set; }
        public int? LatestDownloadedTestNumber { get; private set; }
        public byte DeviceID { get; private set; }

        /// <summary>
        /// Decoded values, written only by the Update methods below and read back through the
        /// forwarding properties, so a value persists between polls until it is overwritten.
        /// </summary>
        DeviceModel deviceModel = new DeviceModel();

        /// <summary>
        /// Last completion value handled by Normal; ResetProgress sets it to 0xFFFF so that the
        /// next ushort progress counts as a change.
        /// </summary>
        ushort lastProgress;

        int? currentTestNumber;
        public int? CurrentTestNumber
        {
            get
            {
                return currentTestNumber;
            }
            private set
            {
                // Only a change moves the old number into LastTestNumber, so repeated polls of the
                // same number leave it intact. On the first change there is no previous number, so
                // the predecessor is assumed: setting 42 gives LastTestNumber 41, and a later
                // change to 43 gives 42. A null value makes value - 1 null as well.
                if (currentTestNumber != value)
                {
                    if (LastTestNumber == null)
                    {
                        LastTestNumber = value - 1;
                    }
                    else
                    {
                        LastTestNumber = currentTestNumber;
                    }
                    currentTestNumber = value;
                }
            }
        }
        public int? LastTestNumber { get; private set; }
        /// <summary>
        /// Eight counts filled by UpdateCountsFromDevice; null when the first count register has no
        /// value.
        /// </summary>
        public int[] CurrentCounts { get; private set; }
        /// <summary>
        /// Set when Normal first sees the device's ResultNew flag and cleared once that flag drops,
        /// so each result is reported on one transition.
        /// </summary>
        public  bool NewResult { get; private set; }
        /// <summary>
        /// Set by ProcessWrite when a Bind returns true and kept set until ResetWrite;
        /// ChangedRegisters returns nothing while it is false.
        /// </summary>
        public bool NeedToWrite { get; private set; }
        public DownloadCache PreviousCache { get; set; }
        public DownloadCache CurrentDownloadCache { get; set; }

        public bool ValidSoftware { get; private set; }

        public DateTime? LastResultDateTimeProcessed { get; set; }

        public int LEDLevel
        {
            get
            {
                return this.deviceModel.LEDLevel;
            }
        }
        public int FlowIndication { get { return this.deviceModel.FlowIndication; } }
        public int Temperaturex100 { get { return this.deviceModel.Temperaturex100; } }
        public int TestCompletionx10 { get { return this.deviceModel.TestCompletionx10; } }

        public HardwareAlarm.AlarmType CountAlarm { get { return this.deviceModel.CountAlarm; } }
        public HardwareAlarm.AlarmType WaterAlarm { get { return this.deviceModel.WaterAlarm; } }
        public HardwareAlarm.AlarmType TemperatureAlarm { get { return this.deviceModel.TemperatureAlarm; } }
        public HardwareAlarm.AlarmType BatteryAlarm { get { return this.deviceModel.BatteryAlarm; } }
        public DateTime EndOfTestUTC { get; set; }

        public DateTime StartofTestUTC { get; set; }

        public TimePeriod TestUpdate { get; set; }

        public int RHx100 { get { return this.deviceModel.RHx100; } }

        public uint? HardwareSerialNumber { get { return this.deviceModel.SerialNumber; } }

        public string TestReference { get { return this.deviceModel.TestReference; } }

        public uint? TestTimeStamp { get { return this.deviceModel.TestTimeStamp; } }

        public int TestDuration { get { return this.deviceModel.TestDuration;} }

        uint? substituteID;
        /// <summary>
        /// A substitute ID given to the constructor takes precedence; otherwise this is the decoded
        /// hardware serial, which is null until the serial registers have been read.
        /// </summary>
        public uint? LogicalSerialNumber 
        { 
            get
            {
                uint? id;
                if (this.substituteID != null)
                {
                    id = this.substituteID;
                }
                else
                {
                    id = this.deviceModel.SerialNumber;
                }
                return id;
            }
        }
        /// <summary>
        /// One Register per device register, indexed by RegisterOffset values and replaced as a
        /// whole by CreateRegisters.
        /// </summary>
        Register[] HWRegisters;

        public DeviceInfo(uint actualID, uint? substituteID)
        {
            // Only the low byte of actualID is kept, so 300 becomes 44.
            this.DeviceID = (byte)actualID;
            this.substituteID = substituteID;
            CreateRegisters();
            // Starting lastProgress at 0xFFFF makes the first progress value that Normal sees
            // count as a change.
            ResetProgress();
            NeedToWrite = false;
            this.PreviousCache = new DownloadCache();
            this.CurrentDownloadCache = new DownloadCache();

        }


        /// <summary>
        /// Replaces the whole array with fresh Register objects, so values read or bound before the
        /// call are dropped from this instance.
        /// </summary>
        public void CreateRegisters()
        {
            HWRegisters = new Register[numberOfRegisters];
            for (int index = 0; index < numberOfRegisters; index++)
            {
                HWRegisters[index] = new Register();
            }
        }
        public void ResetProgress()
        {
            lastProgress = 0xFFFF;
            NewResult = false;
        }

        /// <summary>
        /// The first call is accepted unconditionally; later calls only when the timestamp is
        /// strictly newer. With 1000 stored, 1000 or 999 is ignored and 1001 replaces it. An
        /// accepted call also pushes the test number into CurrentTestNumber, which can shift
        /// LastTestNumber.
        /// </summary>
        public void UpdateLatestDownloadedTimeStampAndTestNumber(uint timestamp, int testNumber)
        {
            if (this.LatestDownloadedTimeStamp == null)
            {
                this.LatestDownloadedTimeStamp = timestamp;
                this.LatestDownloadedTestNumber = testNumber;

                this.CurrentTestNumber = testNumber;
                return;
            }

            if (timestamp > this.LatestDownloadedTimeStamp.Value)
            {
                this.LatestDownloadedTimeStamp = timestamp;
                this.LatestDownloadedTestNumber = testNumber;

                this.CurrentTestNumber = testNumber;
            }
        }

        /// <summary>
        /// Joins each register pair from ParticleCounts, high word first, into eight values using
        /// the Local copies: 0x0001 and 0x0002 give 65538. A high word of 0x8000 or more makes the
        /// int negative.
        /// </summary>
        public int[] Result()
        {
            int[] result = new int[8];
            int registeroffset = (int)RegisterOffset.ParticleCounts;
            for (int index = 0; index < 8; index++)
            {
                result[index] = (HWRegisters[registeroffset].Local << 16) | HWRegisters[registeroffset + 1].Local;
                registeroffset += 2;
            }
            return result;
        }



        /// <summary>
        /// Copies a block read from the device, with values[k] going to register start + k. With
        /// start 10 and count 3, values[0] to values[2] go to registers 10 to 12. A null array
        /// changes nothing.
        /// </summary>
        public void UpdateRegisters(ushort start, ushort count, ushort[] values)
        {
            if (values != null)
            {
                // The block must fit in the 123 registers and values must hold count values;
                // nothing is written when the check fails.
                if (start + count <= HWRegisters.Length
                    &&
                    count - 1 < values.Length)
                {
                    for (int i = start; i < (start + count); i++)
                    {
                        try
                        {
                            HWRegisters[i].UpdateFromDevice(values[i - start]);
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Meant to run once per poll after UpdateRegisters. The model refresh comes before the
        /// ResultNew checks because UpdateStatusFromDevice is what sets deviceModel.ResultNew.
        /// </summary>
        public void Normal()
        {
            object status = CheckTestStatus();
            if (status != null)
            {
                UpdateFromDeviceRead();
            }

            // Only a testing device's completion value or the 1000 for a flagged result arrive as
            // ushort. The Status value returned otherwise fails this test, so an idle device
            // without a new result gets only the refresh.
            if (status is ushort)
            {
                ushort progress = (ushort)status;

                // NewResult is examined only when the progress value moves, so a ResultNew flag
                // that rises and falls between two polls with equal progress is not seen here.
                if (lastProgress != progress)
                {
                    // new test result
                    if (NewResult == false && deviceModel.ResultNew == true)
                    {
                        // Counts and environmental readings are read only here, once per new
                        // result.
                        UpdateFromDeviceReadTestComplete();

                        Result();
                        NewResult = true;
                    }
                    // clean up
                    if (NewResult && !deviceModel.ResultNew)
                    {
                        NewResult = false;
                    }

                    lastProgress = progress;
                    // Overwrites the TestCompletionx10 just read by
                    // UpdateFromDeviceReadTestComplete with the progress value, which is 1000 when
                    // the ResultNew flag produced it.
                    deviceModel.TestCompletionx10 = progress;
                }
            }
        }

        /// <summary>
        /// While the Testing bit is set, returns the completion register boxed. When idle with the
        /// ResultNew flag set, returns a boxed 1000 (100.0 on the x10 scale). Otherwise returns the
        /// Status value itself. TestInProgress is updated on the way.
        /// </summary>
        private object CheckTestStatus()
        {
            object progress = null;
            Status deviceStatus = (Status)HWRegisters[(int)RegisterOffset.StatusRegister].Local;
            if ((deviceStatus & Status.Testing) == Status.Testing)
            {
                this.TestInProgress = true;

                progress = HWRegisters[(int)RegisterOffset.TestCompletionx10].Local;
            }
            else
            {
                this.TestInProgress = false;
                if ((HWRegisters[(int)RegisterOffset.StatusFlags].Local & (ushort)StatusFlags.ResultNew) != 0)
                {
                    progress = (ushort)1000;
                }
                else
                {
                    progress = deviceStatus;
                }
            }
            return progress;
        }


        /// <summary>
        /// Refreshes the per-poll fields. UpdateValidSoftwareFromDevice must run before
        /// UpdateTestTimeStamp, which clears the timestamp when ValidSoftware is false.
        /// </summary>
        void UpdateFromDeviceRead()
        {
            UpdateValidSoftwareFromDevice();

            UpdateIntFromDevice16(RegisterOffset.TestDuration, x => deviceModel.TestDuration = x);

            UpdateSerialNumberFromDevice();
            UpdateTestNumberFromDevice();

            UpdateTestReferenceFromDevice();
            UpdateTestDateTimeFromDevice();

            UpdateStatusFromDevice();

            UpdateTestTimeStamp();
        }

        /// <summary>
        /// Reads the values kept for a completed result; Normal calls it only on the new-result
        /// transition.
        /// </summary>
        void UpdateFromDeviceReadTestComplete()
        {
            UpdateCountsFromDevice();

            UpdateIntFromDevice16(RegisterOffset.Temperaturex100, x => deviceModel.Temperaturex100 = x);

            UpdateIntFromDevice16(RegisterOffset.RHx100, x => deviceModel.RHx100 = x);

            UpdateIntFromDeviceU16(RegisterOffset.FlowIndication, x => deviceModel.FlowIndication = x);

            UpdateIntFromDeviceU16(RegisterOffset.LEDLevel, x => deviceModel.LEDLevel = x);

            UpdateIntFromDeviceU16(RegisterOffset.TestCompletionx10, x => deviceModel.TestCompletionx10 = x);
        }

        /// <summary>
        /// Reads one register as signed 16 bits: 0xFF38 becomes -200. A register with no value
        /// gives defaultValue, or Int32.MinValue when none is given.
        /// </summary>
        void UpdateIntFromDevice16(RegisterOffset offset, Action<int> setter, int? defaultValue=null)
        {
            ushort? regValue = this.HWRegisters[(int)offset].ReadRegister();
            if (regValue != null)
            {
                setter(((short)regValue));
            }
            else if (defaultValue == null)
            {
                setter(Int32.MinValue);
            }
            else
            {
                setter((int)defaultValue);
            }      
        }
        /// <summary>
        /// Same as UpdateIntFromDevice16 but unsigned, so 0xFF38 gives 65336; the Int32.MinValue
        /// fallback still applies.
        /// </summary>
        void UpdateIntFromDeviceU16(RegisterOffset offset, Action<int> setter, int? defaultValue = null)
        {
            ushort? regValue = this.HWRegisters[(int)offset].ReadRegister();
            if (regValue != null)
            {
                setter((ushort)regValue);
            }
            else if (defaultValue == null)
            {
                setter(Int32.MinValue);
            }
            else
            {
                setter((int)defaultValue);
            }      
        }

        /// <summary>
        /// Unsigned 16-bit read into a uint; a register with no value gives defaultValue, or 0 when
        /// none is given.
        /// </summary>
        void UpdateUIntFromDevice16(RegisterOffset offset, Action<uint> setter, uint? defaultValue = null)
        {
            ushort? regValue = this.HWRegisters[(int)offset].ReadRegister();
            if (regValue != null)
            {
                setter((uint)regValue);
            }
            else if (defaultValue == null)
            {
                setter(0);
            }
            else
            {
                setter((uint)defaultValue);
            }           
        }
        /// <summary>
        /// Joins the register at offset (high word) with the next one (low word): 0x0001 and 0x0000
        /// give 65536. Only the high word is checked for a value; without it the result is
        /// defaultValue or 0.
        /// </summary>
        void UpdateIntFromDevice32(RegisterOffset offset, Action<uint> setter, uint? defaultValue = null)
        {
            int topWordIndex = (int)offset;
            ushort? topWord = this.HWRegisters[topWordIndex].ReadRegister();
            if (topWord != null)
            {
                setter((uint)(((uint)topWord << 16) | HWRegisters[topWordIndex + 1].ReadRegister()));
            }
            else if (defaultValue == null)
            {
                setter(0);
            }
            else
            {
                setter((uint)defaultValue);
            }
        }

        /// <summary>
        /// ValidSoftware is true only when the firmware version register has a value at or above
        /// MinimumVersion; a register with no value counts as invalid.
        /// </summary>
        void UpdateValidSoftwareFromDevice()
        {
            ushort? firmwareVersion = this.HWRegisters[(int)RegisterOffset.FirmwareVersion].ReadRegister();
            if (firmwareVersion != null)
            {
                if (firmwareVersion >= MinimumVersion)
                {
                    ValidSoftware = true;
                    return;
                }
            }
            ValidSoftware = false;
        }
        /// <summary>
        /// Builds the result timestamp from the TestDateTime register pair, high word first: 0x1234
        /// and 0x5678 give 0x12345678. It is null when the software is invalid or the high word has
        /// no value, and in those cases BatteryAlarm keeps its previous value.
        /// </summary>
        private void UpdateTestTimeStamp()
        {
            if (ValidSoftware == false)
            {
                deviceModel.TestTimeStamp = null;
                return;
            }

            var topWord = this.HWRegisters[(int)RegisterOffset.TestDateTime].ReadRegister();
            if (topWord == null)
            {
                deviceModel.TestTimeStamp = null;
                return;
            }

            uint timestamp = (uint)((topWord << 16) | HWRegisters[(int)RegisterOffset.TestDateTime + 1].ReadRegister());


            deviceModel.TestTimeStamp = timestamp;

            // The timestamp also sets the battery alarm: zero means High, a value that
            // TimestampHelper rejects means Low, and otherwise there is no alarm.
            if (timestamp == 0)
            {
                deviceModel.BatteryAlarm = HardwareAlarm.AlarmType.High;
            }
            else if (TimestampHelper.IsValidTimestamp(timestamp))
            {
                deviceModel.BatteryAlarm = HardwareAlarm.AlarmType.None;
            }
            else
            {
                deviceModel.BatteryAlarm = HardwareAlarm.AlarmType.Low;
            }
        }


        /// <summary>
        /// Unlike UpdateIntFromDevice16, reads the duration unsigned and leaves the model untouched
        /// when the register has no value.
        /// </summary>
        void UpdateTestDurationFromDevice()
        {
            var res = this.HWRegisters[(int)RegisterOffset.TestDuration].ReadRegister();
            if (res != null)
            {
                this.deviceModel.TestDuration = (ushort)res;
            }
        }

        void UpdateSerialNumberFromDevice()
        {
            deviceModel.SerialNumber = SerialNumberFromDevice();
        }
        /// <summary>
        /// Serial number from the SerialNumber pair, high word first, so 0x0002 and 0x0003 give
        /// 131075. It is null when the high word has no value.
        /// </summary>
        private uint? SerialNumberFromDevice()
        {
            uint? serialNumber = null;
            ushort? firstHalf = this.HWRegisters[(int)RegisterOffset.SerialNumber].ReadRegister();
            if (firstHalf != null)
            {
                serialNumber = (uint)(firstHalf << 16) | HWRegisters[(int)RegisterOffset.SerialNumber + 1].ReadRegister();
            }
            return serialNumber;
        }
        /// <summary>
        /// Only a non-null reference replaces the model value. When the first register has no
        /// value, TestReferenceFromDevice has already set the model to an empty string, so the old
        /// reference is cleared rather than kept.
        /// </summary>
        void UpdateTestReferenceFromDevice()
        {
            string testRef = this.TestReferenceFromDevice();
            if (testRef != null)
            {
                this.deviceModel.TestReference = testRef;
            }
        }
        /// <summary>
        /// Returns null and, as a side effect, empties deviceModel.TestReference when the first
        /// register has no value. Otherwise it returns the decoded text, which is empty if the
        /// first byte is NUL.
        /// </summary>
        public string TestReferenceFromDevice()
        {
            string testReference = null;
            ushort? firstHalf = this.HWRegisters[(int)RegisterOffset.TestReference].ReadRegister();
            if (firstHalf == null)
            {
                this.deviceModel.TestReference = String.Empty;
                return testReference;
            }

            int registerOffset = (int)RegisterOffset.TestReference;
            StringBuilder sb = new StringBuilder();
            // Each register holds two characters, high byte first, and a NUL byte ends the string.
            // Reading stops after 8 registers, so a full reference fills every register
            // from TestReference up to the one before TestReference + 8.
            do
            {
                firstHalf = this.HWRegisters[registerOffset].ReadRegister();
                // With 'A' in the high byte and 'B' in the low byte, 'A' is appended first. A
                // following register holding 'C' and then a NUL byte ends the text as "ABC".
                char character = (char)(firstHalf >> 8);
                if (character == '\0')
                    break;
                sb.Append(character);
                character = (char)(firstHalf & 0xff);
                if (character == '\0')
                    break;
                sb.Append(character);
                ++registerOffset;
            }
            while (registerOffset < (int)RegisterOffset.TestReference + 8);
            testReference = sb.ToString();
            return testReference;
        }

        /// <summary>
        /// Reads the CurrentDateTime pair, not TestDateTime. TestDateTime is set only on the poll
        /// where the timestamp changes to a new nonzero value and is null on every other poll, so
        /// it marks a change rather than holding the time. TestDateTimeStamp keeps the last nonzero
        /// value, or 0 when the high word has no value.
        /// </summary>
        private void UpdateTestDateTimeFromDevice()
        {
            ushort? topWord = this.HWRegisters[(int)RegisterOffset.CurrentDateTime].ReadRegister();
            if (topWord == null)
            {
                this.TestDateTimeStamp = 0;
                this.TestDateTime = null;
                return;
            }
            
            uint timestamp = (uint)((topWord << 16) | HWRegisters[(int)RegisterOffset.CurrentDateTime + 1].ReadRegister());

            if (timestamp != 0)
            {
                if (timestamp != TestDateTimeStamp)
                {
                    TestDateTimeStamp = timestamp;
                    TestDateTime = TimestampHelper.Convert(TestDateTimeStamp);
                }
                else
                {
                    TestDateTime = null;
                }

            }
            else
            {
                TestDateTime = null;
            }
        }

        /// <summary>
        /// Test number from the TestNumber pair, high word first: 0x0000 and 0x0007 give 7. When
        /// the high word has no value the number becomes null, and the CurrentTestNumber setter
        /// then moves the previous number into LastTestNumber.
        /// </summary>
        private void UpdateTestNumberFromDevice()
        {
            ushort? topWord = this.HWRegisters[(int)RegisterOffset.TestNumber].ReadRegister();
            if (topWord == null)
            {
                CurrentTestNumber = null;
                return;
            }
            this.CurrentTestNumber = (topWord << 16) | HWRegisters[(int)RegisterOffset.TestNumber + 1].ReadRegister();
        }

        public uint TestDateTimeStamp { get; private set; }

        public DateTime? TestDateTime { get; private set; }

        /// <summary>
        /// Only the first count register is checked for a value. The array is reused and
        /// overwritten in place on later reads, so a caller holding CurrentCounts sees it change.
        /// The eight counts come from sixteen registers in high/low pairs.
        /// </summary>
        private void UpdateCountsFromDevice()
        {
            if (this.HWRegisters[(int)RegisterOffset.ParticleCounts].ReadRegister() == null)
            {
                this.CurrentCounts = null;
                return;
            }

            if (this.CurrentCounts == null)
            {
                this.CurrentCounts = new int[8];
            }
            {
                int index = 0;
                for (int registerOffset = (int)RegisterOffset.ParticleCounts; registerOffset < ((int)RegisterOffset.ParticleCounts + 8 * 2); registerOffset += 2)
                {
                    this.CurrentCounts[index++] = (HWRegisters[registerOffset].ReadRegister().Value << 16) | HWRegisters[registerOffset + 1].ReadRegister().Value;
                }
            }
        }

        /// <summary>
        /// When the flags register has no value the three result flags are cleared, but the alarms
        /// keep their previous values.
        /// </summary>
        private void UpdateStatusFromDevice()
        {
            var res = this.HWRegisters[(int)RegisterOffset.StatusFlags].ReadRegister();
            if (res != null)
            {
                StatusFlags flags = (StatusFlags)res.Value;

                this.deviceModel.ResultValid = (flags & StatusFlags.ResultValid) == StatusFlags.ResultValid;
                this.deviceModel.ResultNew = (flags & StatusFlags.ResultNew) == StatusFlags.ResultNew;
                this.deviceModel.ResultLog = (flags & StatusFlags.ResultLog) == StatusFlags.ResultLog;

                // The High flag is checked before Low, so when both are set the alarm is
                // High; the same order applies to the water alarm.
                if ((flags & StatusFlags.AlarmHighCount) == StatusFlags.AlarmHighCount)
                {
                    this.deviceModel.CountAlarm = HardwareAlarm.AlarmType.High;
                }
                else if ((flags & StatusFlags.AlarmLowCount) == StatusFlags.AlarmLowCount)
                {
                    this.deviceModel.CountAlarm = HardwareAlarm.AlarmType.Low;
                }
                else
                { 
                    this.deviceModel.CountAlarm = HardwareAlarm.AlarmType.None;
                }

                if ((flags & StatusFlags.AlarmHighWater) == StatusFlags.AlarmHighWater)
                {
                    this.deviceModel.WaterAlarm = HardwareAlarm.AlarmType.High;
                }
                else if ((flags & StatusFlags.AlarmLowWater) == StatusFlags.AlarmLowWater)
                {
                    this.deviceModel.WaterAlarm = HardwareAlarm.AlarmType.Low;
                }
                else
                {
                    this.deviceModel.WaterAlarm = HardwareAlarm.AlarmType.None;
                }

                if ((flags & StatusFlags.AlarmHighTemperature) == StatusFlags.AlarmHighTemperature)
                {
                    this.deviceModel.TemperatureAlarm = HardwareAlarm.AlarmType.High;
                }
                else if ((flags & StatusFlags.AlarmLowTemperature) == StatusFlags.AlarmLowTemperature)
                {
                    this.deviceModel.TemperatureAlarm = HardwareAlarm.AlarmType.Low;
                }
                else
                {
                    this.deviceModel.TemperatureAlarm = HardwareAlarm.AlarmType.None;
                }
            }
            else
            {
                this.deviceModel.ResultValid = false;
                this.deviceModel.ResultNew = false;
                this.deviceModel.ResultLog = false;
            }
        }

        /// <summary>
        /// Returns the first contiguous run of registers whose Local differs from Reference, with
        /// its start index and length. If registers 3 and 4 differ, 5 matches and 7 differs, the
        /// result is the Local values of 3 and 4 with startRegister 3 and length 2, and register 7
        /// is left out of this call. Returns null with 0 and 0 when NeedToWrite is false or no
        /// register differs.
        /// </summary>
        public ushort[] ChangedRegisters(out int startRegister, out int length)
        {
            ushort[] changed = null;
            startRegister = 0;
            length = 0;
            if (NeedToWrite)
            {
                int index = 0;
                while (index < HWRegisters.Length && HWRegisters[index].Reference == HWRegisters[index].Local)
                {
                    ++index;
                }
                if (index != HWRegisters.Length)
                {
                    int start = index;
                    while (index < HWRegisters.Length && HWRegisters[index].Reference != HWRegisters[index].Local)
                    {
                        ++index;
                    }
                    int count = index - start;
                    changed = new ushort[count];
                    startRegister = start;
                    length = (ushort)count;
                    int outIndex = 0;
                    while (count > 0)
                    {
                        changed[outIndex] = HWRegisters[start++].Local;
                        --count;
                        ++outIndex;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// First-in, first-out queue of pending write actions, typed as object and dispatched by
        /// runtime type in ProcessWriteActions.
        /// </summary>
        List<object> writeActionList = new List<object>();

        internal void AddWriteAction(object action)
        {
            this.writeActionList.Add(action);
        }
        /// <summary>
        /// Removes and returns the oldest action, or returns null when the queue is empty.
        /// </summary>
        object RemoveWriteAction()
        {
            object result = null;
            if(this.writeActionList.Count() > 0)
            {
                result = this.writeActionList[0];
                this.writeActionList.RemoveAt(0);
            }
            return result;
        }

        /// <summary>
        /// Drains the queue oldest first. The dynamic cast makes overload resolution use each
        /// action's runtime type, so an UpdateTime reaches its own overload and any other type
        /// falls to the object overload. A queued null ends the loop early and leaves later actions
        /// queued.
        /// </summary>
        public void ProcessWriteActions()
        {
            for (object action = RemoveWriteAction(); action != null; action = RemoveWriteAction())
            {
                ProcessWrite((dynamic)action);
            }
        }
        /// <summary>
        /// Fallback for action types without their own overload; after the trace line the action is
        /// gone.
        /// </summary>
        void ProcessWrite(Object payload)
        {
            Trace.WriteLine("Unprocessed write action " + payload.GetType().ToString());
        }
        /// <summary>
        /// Uses RequiredTime or the current UTC time, converts it with TimestampHelper and binds it
        /// into the CurrentDateTime pair, high word first, so 0x00012345 becomes 0x0001 and 0x2345.
        /// NeedToWrite is OR-ed, so it stays true once any Bind returns true.
        /// </summary>
        void ProcessWrite(UpdateTime payload)
        {
            DateTime now = payload.RequiredTime == null ? DateTime.UtcNow : (DateTime)payload.RequiredTime;
            uint timestamp = TimestampHelper.Convert(now);
            NeedToWrite |= HWRegisters[(int)RegisterOffset.CurrentDateTime].Bind((ushort)(timestamp >> 16));
            NeedToWrite |= HWRegisters[(int)RegisterOffset.CurrentDateTime + 1].Bind((ushort)(timestamp & 0xFFFF));
        }

        /// <summary>
        /// Clears only the flag and leaves the registers' Local and Reference values as they are,
        /// so ChangedRegisters finds the same differences once NeedToWrite is set again.
        /// </summary>
        public void ResetWrite()
        {
            NeedToWrite = false;
        }
    }

    /// <summary>
    /// Plain holder for decoded register values; DeviceInfo writes it from its Update methods and
    /// exposes it through read-only properties.
    /// </summary>
    class DeviceModel
    {
        public DeviceModel() { }
        /// <summary>
        /// Holds a signed 16-bit read, or Int32.MinValue when the register had no value during
        /// UpdateFromDeviceRead.
        /// </summary>
        public int TestDuration { get; set; }

        public uint? SerialNumber { get; set; }
        public string TestReference { get; set; }


        public bool ResultValid { get; set; }

        public bool ResultNew { get; set; }

        public bool ResultLog { get; set; }

        /// <summary>
        /// Null when the software is invalid or the timestamp's high register has no value.
        /// </summary>
        public uint? TestTimeStamp { get; set; }
        public int Temperaturex100 { get; set; }
        public int RHx100 { get; set; }

        public int LEDLevel { get; set; }
        public int FlowIndication { get; set; }
        public int TestCompletionx10 { get; set; }

        public HardwareAlarm.AlarmType CountAlarm { get; set; }
        public HardwareAlarm.AlarmType WaterAlarm { get; set; }
        public HardwareAlarm.AlarmType TemperatureAlarm { get; set; }
        public HardwareAlarm.AlarmType BatteryAlarm { get; set; }
    }
}
