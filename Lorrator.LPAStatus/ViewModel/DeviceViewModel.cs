/*
 * View model for one device entry in a collapsible list. It keeps the device's ID and a completion
 * percentage of its own and passes everything else to an inner DeviceStatusControlViewModel: the
 * device name, status updates, info container widths and result format changes. Identifier should
 * be called to set the ID and the displayed name, and Update(DeviceInformation) refreshes the
 * percentage before the inner view model. The dispatcher of the thread that creates the instance
 * is kept for later use.
 */
using GalaSoft.MvvmLight;
using Lorrator.LPAUI.ViewModels;
using Lorrator.StatusLibrary;
using Lorrator.StatusLibrary.DataEntities;

using Lorrator.LPAUI.Controls;
using System.Windows.Threading;
using TP.Library.MultiLingual;

namespace Lorrator.LPAStatus.ViewModel
{
    public class DeviceViewModel : CollapsibleViewModel
    {
        /// <summary>
        /// Dispatcher of the thread that ran the constructor.
        /// </summary>
        private readonly Dispatcher dispatcher;

        private int percentage = 0;

        public string ID { get; private set; }

        public DeviceStatusControlViewModel StatusViewModel
        {
            get
            {
                return deviceStatusControlViewModel;
            }
        }

        public int Percentage
        {
            get
            {
                return percentage;
            }
            set
            {
                // Change notification is raised only when the value differs, so repeated updates
                // with the same percentage raise nothing.
                if (percentage != value)
                {
                    percentage = value;
                    this.NotifyPropertyChanged("Percentage");
                }
            }
        }

        private HardwareAlarm countAlarmType = new HardwareAlarm(default(HardwareAlarm.HardwareType), default(HardwareAlarm.AlarmType));

        private DeviceStatusControlViewModel deviceStatusControlViewModel = new DeviceStatusControlViewModel();

        internal DeviceViewModel()
        {
            LabelText(string.Empty, false);
            this.dispatcher = Dispatcher.CurrentDispatcher;
        }

        internal void Identifier(string id)
        {
            this.ID = id;
            deviceStatusControlViewModel.DeviceName = DeviceStatusTextInfo.Identifier(id);
        }

        /// <summary>
        /// The percentage is refreshed first; the result is whatever the inner status view model
        /// reports for this update.
        /// </summary>
        internal bool Update(DeviceInformation status)
        {
            UpdatePercentage(status);

            return deviceStatusControlViewModel.Update(status);
        }

        internal void Update(StatusCollection statusCollection)
        {
            deviceStatusControlViewModel.Update(statusCollection);
        }

        internal void UpdatePercentage(DeviceInformation status)
        {
            // Converted to int from the device's full information before going through the
            // Percentage setter.
            Percentage = (int)status.FullInfo.PercentageComplete;
        }

        internal void UpdateDeviceInfoContainerMinWidth(DeviceStatusTextInfo.ContainerType container, double minWidth)
        {
            deviceStatusControlViewModel.InfoContainerMinWidth(container, minWidth);
        }

        internal void ChangeResultFormat()
        {
            deviceStatusControlViewModel.ChangeResultFormat();
        }
    }

    /// <summary>
    /// Language class for this view model; it declares no strings.
    /// </summary>
    [MLClass]
    public class DeviceViewModel_Language
    {
    }
}
