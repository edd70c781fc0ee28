/*
 * Reads a device's registers and, when they can be used, turns them into one new result without
 * reading the device's log. Configure sends the register request. ProcessedResponse checks for a
 * finished test and uses ReadUsingRegisters to choose between the register values and a
 * ReadResultsState log read. It skips results already in PreviousCache and hands new ones to the
 * database and status listeners. After a register-built result, the next state is a
 * ReadResultsState when RegistersAndPartial is set, or else whatever
 * WaitUntilReadState.WaitOrTestRead picks. While a test is still running it only reports progress
 * and returns null.
 */
using Lorrator.Library.DataEntities.Messages.Database;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.Helpers;
using Lorrator.MODTCP.MODTCPProcessor.Control.WriteMessages;
using Lorrator.StatusLibrary.DataEntities;
using System.Collections.Generic;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    class TestReadState : ReadNormalState
    {
        /// <summary>
        /// All maps to a full log read and marks uploads as all results; Partial and FromResult
        /// both map to ReadResultsState's Latest.
        /// </summary>
        public enum DownloadType
        {
            All,
            Partial,
            FromResult
        }

        /// <summary>
        /// Passed on to whichever state follows, so a chain of reads keeps the same download type.
        /// </summary>
        private DownloadType downloadType;

        private static string RegistersAndPartialKey = "RegistersAndPartial";
        private bool? registersAndPartial = null;
        /// <summary>
        /// Read from app settings on first use and cached for this instance; a missing value, or
        /// one bool.TryParse rejects, gives false. When true, a register-built result is followed
        /// by a log read and the download caches are not rotated.
        /// </summary>
        private bool RegistersAndPartial
        {
            get
            {
                if (registersAndPartial == null)
                {
                    bool userResult;
                    if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings.Get(RegistersAndPartialKey), out userResult))
                    {
                        registersAndPartial = userResult;
                    }
                    else
                    {
                        registersAndPartial = false;
                    }
                }
                return registersAndPartial.Value;
            }
        }

        public TestReadState(DownloadType downloadType)
        {
            this.downloadType = downloadType;
        }

        /// <summary>
        /// Runs the inherited setup before sending the register request.
        /// </summary>
        protected override void Configure()
        {
            base.Configure();
            SendRegisterRequest();
        }

        /// <summary>
        /// True only when the registers can be used for this result: valid software, with the
        /// battery alarm OK a current test number exactly one past the last, and a previous read
        /// time under 1.5 test durations ago.
        /// </summary>
        private bool ReadUsingRegisters()
        {
            bool read = true;
            // Software that is not valid always falls back to a log read.
            if (!StateParams.DeviceInfo.ValidSoftware)
            {
                read= false;
            }
            else if (StateParams.DeviceInfo.BatteryAlarm == StatusLibrary.HardwareAlarm.AlarmType.None &&
                !(StateParams.DeviceInfo.CurrentTestNumber != null && StateParams.DeviceInfo.LastTestNumber != null && StateParams.DeviceInfo.CurrentTestNumber.Value == (StateParams.DeviceInfo.LastTestNumber + 1)))
            {
                // Battery OK but test numbers not consecutive, or either unknown: last 41 and
                // current 43 means a result in between was not seen, so the log is read instead.
                read= false;
                if (StateParams.EventListener != null)
                {
                    // HardwareSerialNumber has a value here because ProcessedResponse checks
                    // HasValue before calling.
                    string eventMessage = string.Format("Performing partial read. Current test number {0}. Last test number {1}. Device {2}",
                        StateParams.DeviceInfo.CurrentTestNumber, StateParams.DeviceInfo.LastTestNumber, StateParams.DeviceInfo.HardwareSerialNumber.Value);
                    StateParams.EventListener.ProcessInfo(new Library.DataEntities.Messages.Events.EventInfoMessage { Text = eventMessage });
                }
            }
            else if (StateParams.DeviceInfo.LastResultDateTimeProcessed==null)
            {
                // Without a previous processed time, there is no way to tell how long ago the last
                // result was seen.
                read= false;
                if (StateParams.EventListener != null)
                {
                    StateParams.EventListener.ProcessInfo(new EventInfoMessage
                    {
                        Text = $"{DeviceHelper.ToString(StateParams.ConnectionInfo)} : Performing partial read as no previous read time available",
                    });
                }
            }
            else
            {
                // 1.5 test durations in whole seconds with integer division: TestDuration 240
                // gives 360, and 25 gives 37 (375 / 10).
                var testTimeStep = (StateParams.DeviceInfo.TestDuration * 15) / 10;
                var timestep = new System.TimeSpan(0,0,testTimeStep);
                var endOfTestTime = StateParams.DeviceInfo.LastResultDateTimeProcessed.Value + timestep;
                // With the battery alarm not OK, the time checks below run even if test numbers
                // don't line up.
                if (System.DateTime.UtcNow>=endOfTestTime)
                {
                    // With a last processed time T and a 360 s step, any time from T + 360 s on
                    // reads the log instead.
                    read = false;
                    if (StateParams.EventListener != null)
                    {
                        StateParams.EventListener.ProcessInfo(new EventInfoMessage
                        {
                            Text = $"{DeviceHelper.ToString(StateParams.ConnectionInfo)} : Performing partial read as too long from previous read",
                        });
                    }
                }
            }
            return read;
        }

        /// <summary>
        /// Returns null when there is no hardware serial, no new result, no database interface or
        /// no logical serial; otherwise returns the state chosen in the branches below.
        /// </summary>
        protected override IStateProcessing ProcessedResponse()
        {
            IStateProcessing nextState = null;
            if (StateParams.DeviceInfo.HardwareSerialNumber.HasValue)
            {
                if (StateParams.DeviceInfo.NewResult)
                {
                    if (ReadUsingRegisters())
                    {
                        if (StateParams.DatabaseInterface != null)
                        {
                            if (StateParams.DeviceInfo.LogicalSerialNumber.HasValue)
                            {
                                uint serialNumber = StateParams.DeviceInfo.LogicalSerialNumber.Value;
                                List<LogInfoUpload> newResults = new List<LogInfoUpload>();
                                // A copy, so the uploaded LogInfo and the status built later do
                                // not share DeviceInfo's array.
                                int[] count = new int[StateParams.DeviceInfo.CurrentCounts.Length];
                                System.Array.Copy(StateParams.DeviceInfo.CurrentCounts,count, StateParams.DeviceInfo.CurrentCounts.Length);
                                uint? timeStamp = null;
                                // TestTimeStamp must have a value here, as Value on an empty
                                // nullable throws; the raw value is kept for the cache key and the
                                // status comparison.
                                uint logTimestamp = StateParams.DeviceInfo.TestTimeStamp.Value;
                                // A timestamp the helper rejects is replaced with the current UTC
                                // time for the upload, but not for the cache entry.
                                if (!Library.Helpers.TimestampHelper.IsValidTimestamp(logTimestamp))
                                {
                                    timeStamp = Library.Helpers.TimestampHelper.Convert(System.DateTime.UtcNow);
                                }
                                else
                                {
                                    timeStamp = logTimestamp;
                                }
                                // A missing current test number becomes int.MinValue; State is
                                // always int.MinValue and TestMode 0 for register-built results.
                                LogInfoUpload loginfoUploaded = new LogInfoUpload
                                {
                                    Identifier = serialNumber,
                                    LogInfo = new LogInfo
                                    {
                                        Count = count,
                                        Flow = StateParams.DeviceInfo.FlowIndication,
                                        TestNumber = StateParams.DeviceInfo.CurrentTestNumber ?? int.MinValue,
                                        Temperature = StateParams.DeviceInfo.Temperaturex100,
                                        LEDLevel = StateParams.DeviceInfo.LEDLevel,
                                        RH = StateParams.DeviceInfo.RHx100,
                                        TestTime = StateParams.DeviceInfo.TestDuration,
                                        State = int.MinValue,
                                        TestMode = 0,
                                    },
                                    Reference = StateParams.DeviceInfo.TestReference,
                                    TimeStamp = timeStamp.Value,
                                };
                                // Duplicate check on the raw device timestamp and test number; a
                                // repeat skips upload and status but still picks the next state.
                                if (!StateParams.DeviceInfo.PreviousCache.Downloaded(logTimestamp, loginfoUploaded.LogInfo.TestNumber))
                                {
                                    StateParams.DeviceInfo.CurrentDownloadCache.Add(logTimestamp, loginfoUploaded.LogInfo.TestNumber);
                                    // The latest-downloaded marker takes the possibly replaced
                                    // timestamp, unlike the cache entry above.
                                    StateParams.DeviceInfo.UpdateLatestDownloadedTimeStampAndTestNumber(timeStamp.Value, loginfoUploaded.LogInfo.TestNumber);
                                    newResults.Add(loginfoUploaded);
                                    // Per-result message only when running from the console.
                                    if (StateParams.EventListener != null && MODTCPController.FromConsole)
                                    {
                                        string text = string.Format("New Test {0} from Device {1}.", loginfoUploaded.LogInfo.TestNumber, loginfoUploaded.Identifier);
                                        StateParams.EventListener.ProcessInfo(new EventInfoMessage { Text = text });
                                    }
                                    // Rotating makes this result the one the next duplicate check
                                    // compares against; with RegistersAndPartial the caches are
                                    // left for the following log read.
                                    if (!RegistersAndPartial)
                                    {
                                        StateParams.DeviceInfo.PreviousCache = StateParams.DeviceInfo.CurrentDownloadCache;
                                        StateParams.DeviceInfo.CurrentDownloadCache = new DownloadCache();
                                    }
                                    if (downloadType == DownloadType.All && StateParams.EventListener != null)
                                    {
                                        // ControlInterface is used without a null check, so it
                                        // must be set for full downloads with an event listener.
                                        StateParams.EventListener.ProcessInfo(new EventInfoMessage() { Text = string.Format("Read complete from {0}", StateParams.ControlInterface.Device) });
                                    }
                                    if (StateParams.DatabaseInterface != null)
                                    {
                                        // The last flag is true only for DownloadType.All.
                                        StateParams.DatabaseInterface.ReceivedNewResults(serialNumber, newResults, downloadType == TestReadState.DownloadType.All);
                                    }

                                    // This time opens the 1.5-duration window in
                                    // ReadUsingRegisters and lets WaitOrTestRead estimate the next
                                    // wait.
                                    StateParams.DeviceInfo.LastResultDateTimeProcessed = System.DateTime.UtcNow;

                                    if (StateParams.StatusListener != null)
                                    {
                                        // The last argument is true when the device timestamp was
                                        // replaced by the current time.
                                        DeviceStatus deviceStatus = StatusHelper.CreateStatus(StateParams, count, loginfoUploaded.TimeStamp != logTimestamp);
                                        StateParams.StatusListener.Device(deviceStatus);
                                    }
                                }
                                // Reached whether or not the result was a duplicate.
                                if (RegistersAndPartial)
                                {
                                    nextState = new ReadResultsState(downloadType == DownloadType.All ? ReadResultsState.DownloadType.All : ReadResultsState.DownloadType.Latest);
                                }
                                else
                                {
                                    // Either waits until shortly before the current test ends or
                                    // starts another TestReadState at once.
                                    nextState = WaitUntilReadState.WaitOrTestRead(StateParams, downloadType);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Registers cannot be used, so the log is read; All stays All, and Partial
                        // and FromResult become Latest.
                        nextState = new ReadResultsState(downloadType == DownloadType.All ? ReadResultsState.DownloadType.All : ReadResultsState.DownloadType.Latest);
                    }
                }
                else
                {
                    if (StateParams.StatusListener != null)
                    {
                        // Test still running: reports progress (TestCompletionx10 457 gives 45.7
                        // percent) and leaves the next state null.
                        DeviceID deviceStatus = new DeviceTesting
                        {
                            ID = StateParams.Identifier,
                            PercentageComplete = ((double)StateParams.DeviceInfo.TestCompletionx10) / 10,
                        };
                        StateParams.StatusListener.Device(deviceStatus);
                    }
                }
            }
            return nextState;
        }


    }
}
