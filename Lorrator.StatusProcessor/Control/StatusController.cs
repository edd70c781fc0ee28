/*
 * Keeps one in-memory record per device, keyed by device ID, and pushes changes to connected
 * clients through ICommsTalker. ProcessDeviceAddress is the only place a record is created, so
 * state, status and progress updates for an unknown ID are dropped. Progress updates are
 * rate-limited by TransmitSingleStatus, while state and status changes clear the last sent value
 * to force a send. StatusThread creates the single instance in its ThreadStart and sets
 * EventListener and CommsTalker before Initialise. It then routes every bus and socket event here
 * from its MessageThread callbacks. deviceList is used without locking.
 */
namespace Lorrator.StatusProcessor.Control
{
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.MODTCPLibrary.Interfaces.Messages;
    using Lorrator.Library.DataEntities.Messages.Events;
    using Lorrator.StatusLibrary.DataEntities;
    using Lorrator.StatusProcessor.MessageBusIF;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using TP.Library.Threading.Sockets;

    internal class StatusController
    {
        /// <summary>
        /// Set only by CreateInstance; the router and StatusThread dereference it without a null
        /// check, so CreateInstance must run before any message is routed.
        /// </summary>
        public static StatusController Instance { get; private set; }

        public IEventListener EventListener { get; set; }
        /// <summary>
        /// While this is null, every transmit method returns without sending anything.
        /// </summary>
        public ICommsTalker CommsTalker { private get; set; }

        /// <summary>
        /// Holds at most one entry per device ID, because ProcessDeviceAddress adds only after Find
        /// fails; the shown code never removes entries.
        /// </summary>
        private List<ControllerDeviceInformation> deviceList = new List<ControllerDeviceInformation>();
        private StatusConfiguration configuration;

        /// <summary>
        /// Stores the configuration whose Port the StartListener messages read later, so this must
        /// run before either StartListener overload.
        /// </summary>
        public void Initialise(StatusConfiguration configuration)
        {
            this.configuration = configuration;

            if (this.EventListener != null)
            {
                this.EventListener.ProcessInfo(new EventInfoMessage() { Text = string.Format("Status configuration port {0}", configuration.Port) });
            }
        }

        internal void ConnectionClosed(EndPoint remote)
        {
        }

        /// <summary>
        /// Sends the new client a snapshot of every known device, addressed to its endpoint only;
        /// with no devices yet the list is empty and the send does nothing.
        /// </summary>
        internal void NewConnection(EndPoint remote)
        {
            if (CommsTalker != null)
            {
                List<DeviceInformation> infos = new List<DeviceInformation>();

                foreach (var x in this.deviceList)
                {
                    infos.Add(x.DeviceInformation);
                }

                CommsTalker.Send(remote, infos);
            }
        }

        internal void Stop()
        {
        }

        internal void ProcessTimer(int timerIntervalInMilliseconds)
        {
        }

        /// <summary>
        /// Sends when nothing has been sent since the last reset, or when progress has moved by
        /// more than 0.5 points in either direction since the last send.
        /// </summary>
        private void TransmitSingleStatus(ControllerDeviceInformation devInfo)
        {
            if (CommsTalker != null)
            {
                bool transmitStatus = false;

                if (devInfo.PreviousTransmitPercentageComplete == null)
                {
                    transmitStatus = true;
                }
                else
                {
                    // For example, last sent 10.0: a current value of 10.4 gives 0.4 and is held
                    // back, while 10.6 gives 0.6 and is sent.
                    double difference = devInfo.DeviceInformation.FullInfo.PercentageComplete - devInfo.PreviousTransmitPercentageComplete.Value;

                    if (difference < 0.0)
                    {
                        difference = -difference;
                    }

                    if (difference > 0.5)
                    {
                        transmitStatus = true;
                    }
                }

                if (transmitStatus == true)
                {
                    // Recording the sent value makes later differences measure from this send, not
                    // from the previous update.
                    devInfo.PreviousTransmitPercentageComplete = devInfo.DeviceInformation.FullInfo.PercentageComplete;

                    List<DeviceInformation> list = new List<DeviceInformation>() { devInfo.DeviceInformation};

                    // A null endpoint makes StatusThread broadcast to every connected client.
                    CommsTalker.Send(null, list);
                }
            }
        }

        private void TransmitPreviousResults(StatusCollection results)
        {
            if (CommsTalker != null)
            {
                CommsTalker.Send(null, results);
            }
        }

        /// <summary>
        /// Matches on ID alone and returns null for a device that was never registered.
        /// </summary>
        private ControllerDeviceInformation Find(DeviceID identifier)
        {
            return this.deviceList.FirstOrDefault(x => x.DeviceInformation.FullInfo.ID == identifier.ID);
        }

        /// <summary>
        /// A repeated address for a known ID is ignored, so its address and test duration are not
        /// updated. A new device starts with no results and a null last-sent value, so it is
        /// broadcast at once.
        /// </summary>
        internal void ProcessDeviceAddress(DeviceAddress payload)
        {
            ControllerDeviceInformation info = Find(payload);

            if (info == null)
            {
                var fullInfo = new FullDeviceInfo() { ID = payload.ID, Address = payload.Address, TestDuration = payload.TestDuration };
                var device = new DeviceInformation()
                {
                     FullInfo = fullInfo,
                     PreviousResults = new List<StatusResult>(),
                };

                info = new ControllerDeviceInformation() { DeviceInformation = device, PreviousTransmitPercentageComplete = null};
                this.deviceList.Add(info);
                TransmitSingleStatus(info);
            }
        }

        internal void ProcessDeviceState(DeviceState payload)
        {
            ControllerDeviceInformation info = Find(payload);

            if (info != null)
            {
                var device = info.DeviceInformation;

                // Only a real change of state is stored and broadcast; a repeated state does
                // nothing.
                if (device.FullInfo.State != payload.State)
                {
                    device.FullInfo.State = payload.State;

                    // Disconnected or Unusable records when the device dropped and clears its progress.
                    if ((device.FullInfo.State == DeviceState.ConnectionState.Disconnected) ||
                        (device.FullInfo.State == DeviceState.ConnectionState.Unusable))
                    {
                        device.DisconnectedTime = DateTime.UtcNow;
                        device.FullInfo.PercentageComplete = 0;
                    }
                    else
                    {
                        device.DisconnectedTime = null;
                    }

                    // Clearing the last sent value forces this change out even though progress may
                    // have moved less than 0.5.
                    info.PreviousTransmitPercentageComplete = null;
                    TransmitSingleStatus(info);
                }
            }
        }

        internal void ProcessDeviceStatus(DeviceStatus payload)
        {
            ControllerDeviceInformation info = Find(payload);

            if (info != null)
            {
                var device = info.DeviceInformation;
                device.FullInfo.LastResultTime = payload.LastResultTime;
                device.FullInfo.Counts = payload.Counts;
                device.DisconnectedTime = null;
                device.FullInfo.ContaminationAlarm = payload.CountAlarm;
                device.FullInfo.WatertAlarm = payload.WaterAlarm;
                device.FullInfo.TemperatureAlarm = payload.TemperatureAlarm;
                device.FullInfo.Temperature = payload.Temperature;
                device.FullInfo.RH = payload.RH;
                device.FullInfo.BatteryFailure = payload.BatteryFailure;

                // When the payload carries a result time, progress is reset to 0; without one, the
                // current progress is kept.
                if (payload.LastResultTime.HasValue)
                {
                    device.FullInfo.PercentageComplete = 0;
                }

                // New counts and alarms are forced out regardless of progress, as a state change is.
                info.PreviousTransmitPercentageComplete = null;
                TransmitSingleStatus(info);
            }
        }

        internal void ProcessDatabaseNewResults(StatusCollection payload)
        {
            ControllerDeviceInformation info = Find(payload);

            if (info != null)
            {
                // Walking the payload backwards while inserting at the front keeps the payload's
                // own order at the head. For example, stored [A,B], payload [X,Y] and MaxResults
                // 3: Y gives [Y,A,B], then B is dropped and X gives [X,Y,A].
                for (int i = payload.Results.Count - 1; i >= 0; i--)
                {
                    StatusResult r = payload.Results[i];

                    // Drops the last, oldest entry before each insert so the list never exceeds
                    // MaxResults.
                    if (info.DeviceInformation.PreviousResults.Count >= StatusCollection.MaxResults)
                    {
                        info.DeviceInformation.PreviousResults.RemoveAt(info.DeviceInformation.PreviousResults.Count - 1);
                    }

                    info.DeviceInformation.PreviousResults.Insert(0, r);
                }
            }

            // The collection is broadcast even when its device is unknown and nothing was stored.
            TransmitPreviousResults(payload);
        }

        internal void ProcessDeviceTesting(DeviceTesting payload)
        {
            ControllerDeviceInformation info = Find(payload);

            if (info != null)
            {
                // Unlike state and status updates, progress keeps the last sent value, so small
                // moves stay subject to the 0.5 threshold.
                info.DeviceInformation.FullInfo.PercentageComplete = payload.PercentageComplete;
                TransmitSingleStatus(info);
            }
        }

        internal void StartListener()
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessInfo(new EventInfoMessage() { Text = string.Format("Status listening on port {0}", this.configuration.Port) });
            }
        }

        /// <summary>
        /// Reports the failure using the configured port.
        /// </summary>
        internal void StartListener(Exception ex)
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessError(new EventErrorMessage() { Text = string.Format("Status failed to listen on port {0}.", configuration.Port) });
            }
        }

        internal void AcceptFailed(AcceptFailedMessage payload)
        {
            if (EventListener != null)
            {
                EventListener.ProcessError(new EventErrorMessage() { Text = "Failed to acception connection. " + payload.Reason });
            }
        }

        public void ProcessTestMessage(TestMessage message)
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessDebug(new EventDebugMessage() { Text = string.Format("Status Controller received test message: {0}", message.Message) });
            }
        }

        /// <summary>
        /// Only the first call creates the instance; later calls keep it and its device records.
        /// </summary>
        public static void CreateInstance()
        {
            if (Instance == null)
            {
                Instance = new StatusController();
            }
        }
    }
}
