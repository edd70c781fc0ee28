using System;
using System.Linq;

namespace Lorrator.Library.Hardware
{
    /// <summary>
    /// Register map and codes for the instrument firmware. These values must match the firmware
    /// exactly.
    /// </summary>
    public class HardwareLayout
    {
        //  Minimum version hardware firmware version supported by LP.
        public const ushort MinimumVersion = 3016;

        /// <summary>
        /// Many of the registers contain flag values that identify various available feature
        /// that are active and configurable. The following constants provide names for the
        /// individual bits in the various fields. Use the constant names to exclusive-or (XOR)
        /// bits into the register whenever the value needs to be modified. Use the constant names
        /// separated by "|" operators to test for more than one bit in the register.
        /// </summary>
        [Flags]
        public enum TestMode : ushort
        {
            /// <summary>
            /// The values are bit masks in a 16-bit register. Bits not listed here must be kept as
            /// they are when writing the register.
            /// </summary>
            CycleContinuous = 0x0001,
            StartTestAutomatically = 0x0002,
            ContinuousStopWhenClean = 0x0004,
            ContinuousLogEveryTest = 0x0008,
            ContinuousConfirmTarget = 0x0010,
            Reserved1 = 0x0020,
            Reserved2 = 0x0040,
            Simulate = 0x0080,

            LowFlowCleanDisable = 0x0100,

            /// <summary>
            /// Setting this bit in the test mode register starts a test.
            /// </summary>
            Activate = 0x4000,	//  A 1 in this location is used to start a test 
        }

        /// <summary>
        /// The firmware reports the general system status of the instrument. During normal operation
        /// the id is set to Ready when nor test is running. When a test begin the status will be 
        /// set to testing until the test is completed or aborted. When the test has completed
        /// without a fault the instrument will either enter the Ready state to wait for the
        /// next test to be started or it will enter the waiting state until the trap is 
        /// cleaned or the count has cleared. Whenever the instrument is in a waiting state an
        /// host application can force the start of a new test by writing a Start command to the
        /// command buffer to indicate to the instrument that the host has been notified of the
        /// target result. The final state testing is the Not Ready state. If a exception 
        /// occurs the the instrument will not be usable until the fault condition is cleared.
        /// 
        /// If the value in this register is interrupted as 0 or negative the the next register
        /// StatusFlags contains bits that describe the cause for the condition. The StatusFlags
        /// register should not be interpreted if the value of this field is one or greater.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// The negative values are never read from the device. They are reserved for states
            /// held locally.
            /// </summary>
            Unknown = -2,
            Blank = -1,
            NotReady = 0,
            Ready = 1,
            Testing = 2,
            Waiting = 3,
            /// <summary>
            /// Values from 128 upward are faults. The enum is not marked Flags, so compare these
            /// values for equality.
            /// </summary>
            FaultOptical = 128,
            FaultFlowLow = 129,
            FaultFlowHigh = 130,
            FaultLogging = 131,
            FaultWaterSensor = 132
        }

        /// <summary>
        /// The status flags are a valid only when in either the fault state or during a measurement.
        /// The ResultMask finds all the bits that relate to the validity of a test result. During 
        /// a sample test the the flags that cause a test to enter the waiting state are tested
        /// constantly until the conditions are cleared and the test can continue. These test bits
        /// include the low and high alarms for count, water and temperature.
        /// </summary>
        [Flags]
        public enum StatusFlags
        {
            None = 0x0000,

            ResultValid = 0x0001,
            ResultNew = 0x0002,
            ResultLog = 0x0004,
            Testing = 0x0008,
            Complete = 0x0010,
            AlarmHighCount = 0x0020,
            AlarmHighWater = 0x0040,
            AlarmHighTemperature = 0x0080,
            AlarmLowCount = 0x0100,
            AlarmLowWater = 0x0200,
            AlarmLowTemperature = 0x0400,
            RemoteControl = 0x0800,
            IOInput = 0x1000,
            IOOutput1 = 0x2000,
            IOOutput2 = 0x4000,
            /// <summary>
            /// ResultMask covers bits 0 through 4, from ResultValid to Complete.
            /// </summary>
            ResultMask = 0x001F,
        }

        /// <summary>
        ///  Command with will cause the firmware to initiate some action. Only one command at
        ///  a time can be received by the firmware. The host application should make sure 
        ///  the Command register remains cleared until the host is prepared to send a command
        ///  and continue to monitor the command register until the firmware has cleared the
        ///  register to 0 to indicate the the firmware has accepted the command.
        ///  
        ///  When commands are used by the host the following sequence is generally followed.
        ///  1. Read the Command register. If it is not clear 0 then skip to step 4
        ///  2. Write the command value to the Command register.
        ///  3. Skip back to step 1 and continue after a short delay.
        ///  4. Monitor the system status and take any verification actions
        /// </summary>
        public enum Command
        {
            /// <summary>
            /// Write one command at a time. Wait for the firmware to clear the register to 0 before
            /// writing the next.
            /// </summary>
            StartTestCmd = 1,
            StopTestCmd = 9,
            EraseCmd = 10,
            SeekEndCmd = 11,
        }

        /// <summary>
        /// All data read off the device is via registers, which are technically 16 bit in size. However
        /// the size can be larger depending on the data to be read. The enum below defines the
        /// 'offsets' into the register block. So when reading from the device, the MODBUS offset
        /// will be this Enum, MUL by 2.
        /// </summary>
        public enum RegisterOffset
        {
            /// <summary>
            /// Firmware version is a 16bit number which can be converted to a version string.
            /// </summary>
            FirmwareVersion = 2,

            /// <summary>
            /// Unique reference for the device. This reference is stored in Flash and remains
            /// constant with repect to power failure etc.
            /// </summary>
            SerialNumber = 4,

            /// <summary>
            /// Each test generates a 32bit number that identifies the number of tests that have been logged.
            /// </summary>
            TestNumber = 8,

            /// <summary>
            /// Each test can be given a 64bit reference, typically entered by a user (under program control).
            /// </summary>
            TestReference = 10,

            /// <summary>
            /// Most test are a fixed number of seconds long. However there are some tests that are indefinate.
            /// </summary>
            TestDuration = 18,

            /// <summary>
            /// The host writes one Command value here at a time.
            /// </summary>
            Command = 21,

            /// <summary>
            /// Firmware has battery backup for the clock. This responds with 'x' number of seconds since 1970.
            /// </summary>
            CurrentDateTime = 24,

            /// <summary>
            /// The status register contains the current status of the device.
            /// </summary>
            StatusRegister = 30,

            /// <summary>
            /// If there is a fault, then this contains a series of bits to represent the nature of the fault.
            /// </summary>
            StatusFlags = 31,

            /// <summary>
            /// Led Level in the internal units - min 0, max 65,535.
            /// </summary>
            LEDLevel = 32,

            /// <summary>
            /// This register returns the Temperature measurement and is needed for external ambient.
            /// </summary>
            Temperaturex100 = 33,

            /// <summary>
            /// This register is used to report the Relative Humidity and is needed for external ambient.
            /// </summary>
            RHx100 = 34,

            /// <summary>
            /// This register reports the completion of the test as a % complete
            /// </summary>
            TestCompletionx10 = 36,

            /// <summary>
            /// This register is used to report the current status of flow through the instrument.
            /// The quaifier values in the test parameters can be used to change the status from
            /// Unknown to Low or to High.
            /// </summary>
            FlowIndication = 37,

            /// <summary>
            /// Contains the counts for the various count classes. Currently it is a max of 17
            /// number of 32bit counts.
            /// </summary>
            ParticleCounts = 40,

            /// <summary>
            /// After a result has been logged by the device, you can ask for the result at a
            /// later date by 'pointing' to the result in the table. To create a result 'pointer'
            /// write the time you are requesting.
            /// </summary>
            TestDateTime = 97
        };

        /// <summary>
        /// Names the MODBus data table used by a request or response.
        /// </summary>
        public enum Function
        {
            Coils = 0,
            DiscreteInputs = 1,
            HoldingRegisters = 2,
            Registers = 3,
            Unknown = 4,
        }
    }   // HardwareLayout
}   // Lorrator.Library.Hardware
