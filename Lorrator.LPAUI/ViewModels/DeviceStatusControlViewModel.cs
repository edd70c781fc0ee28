using System;
using System.ComponentModel;
using System.Windows;
using Lorrator.LPAUI.Controls;
using Lorrator.LPAUI.Helpers;
using Lorrator.StatusLibrary;
using Lorrator.StatusLibrary.DataEntities;
using Lorrator.StatusLibrary.Helpers;
using TP.Library.MultiLingual;

namespace Lorrator.LPAUI.ViewModels
{
    /// <summary>
    /// What the DeviceStatusControl shows of one device: name and connection, the last result,
    /// the count, water and temperature alarms, and the result list. Each alarm has a description
    /// (what is measured) and a reason (its level), each of which can be hidden.
    /// </summary>
    public class DeviceStatusControlViewModel : INotifyPropertyChanged
    {
        private DeviceInformation info;
        private string deviceName;
        private Visibility descriptionVisibility;
        private Visibility reasonVisibility;
        private readonly double[] minWidths = new double[Enum.GetValues(typeof(DeviceStatusTextInfo.ContainerType)).Length];

        public event PropertyChangedEventHandler PropertyChanged;

        public DeviceStatusControlResultsViewModel ResultsViewModel { get; } = new DeviceStatusControlResultsViewModel();

        public string DeviceName
        {
            get { return deviceName; }
            set
            {
                deviceName = value;
                NotifyPropertyChanged("DeviceName");
            }
        }

        public Visibility DescriptionVisibility
        {
            get { return descriptionVisibility; }
            set
            {
                descriptionVisibility = value;
                NotifyPropertyChanged("DescriptionVisibility");
            }
        }

        public Visibility ReasonVisibility
        {
            get { return reasonVisibility; }
            set
            {
                reasonVisibility = value;
                NotifyPropertyChanged("ReasonVisibility");
            }
        }

        /// <summary>
        /// A device is working while it is connected and no disconnection is recorded for it.
        /// </summary>
        public bool Working { get; private set; } = true;

        /// <summary>
        /// Empty while connected, otherwise when the device was lost (local time).
        /// </summary>
        public string ConnectionText
        {
            get
            {
                if (info == null || Working)
                {
                    return string.Empty;
                }
                DateTime? time = info.DisconnectedTime;
                return string.Format(DeviceStatusControlViewModel_Language.DisconnectedText.Text,
                                     time.HasValue ? time.Value.ToLocalTime().ToString("g") : string.Empty);
            }
        }

        public DateTime? LastResultTime
        {
            get { return info?.FullInfo.LastResultTime?.ToLocalTime(); }
        }

        public string LastResult
        {
            get { return info == null ? string.Empty : ResultHelper.Format(UserRegistrySettings.ResultFormat, info.FullInfo.Counts); }
        }

        public string CountDescription { get { return AlarmTypeHelper.CountAlarmText.Text; } }
        public string WaterDescription { get { return AlarmTypeHelper.WaterAlarmText.Text; } }
        public string TemperatureDescription { get { return AlarmTypeHelper.TemperatureAlarmText.Text; } }

        public string CountAlarm { get { return AlarmText(info?.FullInfo.ContaminationAlarm); } }
        public string WaterAlarm { get { return AlarmText(info?.FullInfo.WatertAlarm); } }
        public string TemperatureAlarm { get { return AlarmText(info?.FullInfo.TemperatureAlarm); } }

        public double RH { get { return info == null ? 0.0 : info.FullInfo.RH; } }
        public double Temperature { get { return info == null ? 0.0 : info.FullInfo.Temperature; } }

        /// <summary>
        /// Shared minimum widths of the info containers, so that the columns of all devices line
        /// up.
        /// </summary>
        public double DeviceMinWidth { get { return minWidths[(int)DeviceStatusTextInfo.ContainerType.Device]; } }
        public double ContaminationMinWidth { get { return minWidths[(int)DeviceStatusTextInfo.ContainerType.Contamination]; } }
        public double WaterMinWidth { get { return minWidths[(int)DeviceStatusTextInfo.ContainerType.Water]; } }
        public double TemperatureMinWidth { get { return minWidths[(int)DeviceStatusTextInfo.ContainerType.Temperature]; } }

        /// <summary>
        /// Shows the new state; true when Working changed. The result list is rebuilt only when
        /// the device's previous results differ from those shown.
        /// </summary>
        public bool Update(DeviceInformation status)
        {
            info = status;
            bool working = status.DisconnectedTime == null && status.FullInfo.State == DeviceState.ConnectionState.Connected;
            bool changed = working != Working;
            Working = working;

            var previous = status.PreviousResults;
            var shown = ResultsViewModel.Results;
            if (previous != null &&
                (previous.Count != shown.Count ||
                 (previous.Count > 0 && (previous[0].TestNumber != shown[0].TestNumber || previous[0].TestDateTime != shown[0].TestDateTime))))
            {
                ResultsViewModel.FullResults(previous);
            }

            NotifyPropertyChanged(string.Empty);
            return changed;
        }

        /// <summary>
        /// New results from the service, added in front of the list.
        /// </summary>
        public void Update(StatusCollection statusCollection)
        {
            ResultsViewModel.AddResults(statusCollection.Results);
        }

        public void InfoContainerMinWidth(DeviceStatusTextInfo.ContainerType container, double minWidth)
        {
            minWidths[(int)container] = minWidth;
            NotifyPropertyChanged(container + "MinWidth");
        }

        public void ChangeResultFormat()
        {
            NotifyPropertyChanged("LastResult");
            ResultsViewModel.ChangeResultFormat();
        }

        private static string AlarmText(HardwareAlarm.AlarmType? alarm)
        {
            return alarm.HasValue ? AlarmTypeHelper.ToText(alarm.Value) : string.Empty;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    [MLClass]
    public class DeviceStatusControlViewModel_Language
    {
        internal static readonly MLString DisconnectedText = new MLString("Disconnected {0}");
    }
}
