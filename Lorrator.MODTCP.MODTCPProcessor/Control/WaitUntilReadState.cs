/*
 * Holds a device idle until shortly before its current test should end, then hands over to
 * TestReadState. The static WaitOrTestRead estimates the test's start and end from the reported
 * completion and duration and stores them in DeviceInfo. It then returns either a waiting state or
 * a TestReadState at once. While waiting, each timer tick reports a clock-based percentage from
 * EndOfTestUTC and re-arms the 200 timer until the switch time passes. Both app settings are
 * cached in static fields shared by every instance.
 */
using Lorrator.StatusLibrary.DataEntities;
using System;
using System.Configuration;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    class WaitUntilReadState : BaseState
    {
        private static string DisableWaitStateKey = "DisableWaitState";
        private static string VerboseWaitStateKey = "VerboseWaitState";

        private TestReadState.DownloadType downloadType;
        private DateTime switchToReadDateTime;
        /// <summary>
        /// Static, so once a setting has been read it is reused by every instance, and later
        /// configuration changes are not seen.
        /// </summary>
        private static bool? disableWaitState = null;
        private static bool? verboseWaitState = null;

        public WaitUntilReadState(TestReadState.DownloadType downloadType, System.DateTime switchToReadDateTime)
        {
            this.downloadType = downloadType;
            this.switchToReadDateTime = switchToReadDateTime;
        }

        /// <summary>
        /// A missing or unparseable setting gives false, so waiting stays enabled by default.
        /// </summary>
        private static bool DisableWaitState
        {
            get
            {
                if (disableWaitState == null)
                {
                    bool userResult;
                    if (Boolean.TryParse(ConfigurationManager.AppSettings.Get(DisableWaitStateKey), out userResult)) 
                    {
                        disableWaitState = userResult;
                    }
                    else
                    {
                        disableWaitState = false;
                    }
                }
                return disableWaitState.Value;
            }
        }

        /// <summary>
        /// Unlike DisableWaitState, a missing or unparseable setting gives true, so wait messages
        /// are shown by default.
        /// </summary>
        private static bool VerboseWaitState
        {
            get
            {
                if (verboseWaitState == null)
                {
                    bool userResult;
                    if (Boolean.TryParse(ConfigurationManager.AppSettings.Get(VerboseWaitStateKey), out userResult))
                    {
                        verboseWaitState = userResult;
                    }
                    else
                    {
                        verboseWaitState = true;
                    }
                }
                return verboseWaitState.Value;
            }
        }

        public static IStateProcessing WaitOrTestRead(StateParams stateParams, TestReadState.DownloadType downloadType)
        {
            IStateProcessing nextState = null;
            // Disabled waiting or invalid software skips the estimate and reads straight away.
            if (!DisableWaitState && stateParams.DeviceInfo.ValidSoftware)
            {
                var currentTime = System.DateTime.UtcNow;
                // With no previous processed result it also reads straight away and leaves the
                // stored start and end times unchanged.
                if (stateParams.DeviceInfo.LastResultDateTimeProcessed != null)
                {
                    var percentageComplete = PercentageComplete(stateParams.DeviceInfo);
                    var testTime = stateParams.DeviceInfo.TestDuration;
                    // Elapsed seconds from the device's own completion, truncated: 75 percent of a
                    // 240 s test gives 180.
                    var testElapsedTime = (int)(((percentageComplete * testTime) / 100));
                    stateParams.DeviceInfo.StartofTestUTC = currentTime - new TimeSpan(0, 0, testElapsedTime);
                    // End time is now plus the remaining time, e.g. 60 seconds for the test above.
                    stateParams.DeviceInfo.EndOfTestUTC = currentTime + new TimeSpan(0, 0, testTime - testElapsedTime);
                    // Switches to reading 3 s before the estimated end; the example gives 240 -
                    // 180 - 3 = 57 s of waiting. Below 2 s (4 s remaining gives 1), reading starts
                    // at once.
                    var timeBeforeCompletion = stateParams.DeviceInfo.TestDuration - testElapsedTime - 3;
                    if (timeBeforeCompletion>=2)
                    {
                        nextState = new WaitUntilReadState(downloadType, currentTime + new TimeSpan(0, 0, timeBeforeCompletion));
                        if (VerboseWaitState && stateParams.EventListener != null)
                        {
                            stateParams.EventListener.ProcessInfo(new Library.DataEntities.Messages.Events.EventInfoMessage { Text = string.Format("Waiting {0} seconds", timeBeforeCompletion) });
                        }
                        // Reports the device-reported percentage at the start of the wait.
                        if (stateParams.StatusListener != null)
                        {
                            DeviceID deviceStatus = new DeviceTesting
                            {
                                ID = stateParams.Identifier,
                                PercentageComplete = percentageComplete,
                            };
                            stateParams.StatusListener.Device(deviceStatus);
                        }
                    }
                }
            }
            if (nextState==null)
            {
                nextState = new TestReadState(downloadType);
            }
            return nextState;
        }

        /// <summary>
        /// Device-reported completion in percent (TestCompletionx10 750 gives 75), with 0 for a
        /// zero TestDuration; not clamped, unlike the clock-based overload.
        /// </summary>
        private static double PercentageComplete(DeviceInfo deviceInfo)
        {
            var percentageComplete = 0d;
            if (deviceInfo.TestDuration==0)
            {
                percentageComplete = 0;
            }
            else
            {
                percentageComplete = (deviceInfo.TestCompletionx10) / 10d;
            }
            return percentageComplete;
        }

        /// <summary>
        /// Clock-based completion from the stored end time, clamped to 0..100: TestDuration 240
        /// with 30 s left gives 100 - 30*100/240 = 87.5, and past the end the negative time left
        /// pushes it above 100, so it is capped.
        /// </summary>
        private double PercentageComplete()
        {
            var percentageComplete = 0d;
            if (StateParams.DeviceInfo.TestDuration==0)
            {
                percentageComplete = 0;
            }
            else
            {
                var currentTime = DateTime.UtcNow;
                var timeLeft = StateParams.DeviceInfo.EndOfTestUTC - currentTime;
                percentageComplete = 100-((timeLeft.TotalSeconds*100) / StateParams.DeviceInfo.TestDuration);
                if (percentageComplete<0)
                {
                    percentageComplete = 0;
                }
                else if (percentageComplete>100)
                {
                    percentageComplete = 100;
                }
            }
            return percentageComplete;
        }

        /// <summary>
        /// TimerCheckAction calls this again before returning itself, so each check arms the next
        /// one.
        /// </summary>
        void SetTimerAction()
        {
            Duration = 200;
            TimeElapsedAction = TimerCheckAction;
        }

        /// <summary>
        /// Only arms the timer; nothing is sent to the device while waiting.
        /// </summary>
        protected override void Configure()
        {
            SetTimerAction();
        }

        /// <summary>
        /// Progress is reported on every tick, including the last one before TestReadState takes
        /// over.
        /// </summary>
        IStateProcessing TimerCheckAction()
        {
            IStateProcessing nextState;
            if (System.DateTime.UtcNow >= switchToReadDateTime)
            {
                if (StateParams.StatusListener != null)
                {
                    DeviceID deviceStatus = new DeviceTesting
                    {
                        ID = StateParams.Identifier,
                        PercentageComplete = PercentageComplete(),
                    };
                    StateParams.StatusListener.Device(deviceStatus);
                }
                nextState = new TestReadState(downloadType);
            }
            else
            {
                if (StateParams.StatusListener != null)
                {
                    DeviceID deviceStatus = new DeviceTesting
                    {
                        ID = StateParams.Identifier,
                        PercentageComplete = PercentageComplete(),
                    };
                    StateParams.StatusListener.Device(deviceStatus);
                }
                SetTimerAction();
                // Returning this keeps the same instance, with its switch time, as the current
                // state.
                nextState = this;
            }
            return nextState;
        }

    }
}
