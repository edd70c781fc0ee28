/*
 * View model for the status window: it shows the discovered server, its connection colour, one
 * DeviceViewModel per device and an overall validity flag, and it drives tray-icon show and hide
 * behaviour. Calls arriving from the comms side, such as connection changes and device updates,
 * are checked against the UI thread and re-posted through the dispatcher captured at construction.
 * Connection changes update the shared ServiceStatusDataModel and then recompute ServerColour and
 * AllValid from it. Settings changes and control width reports are fanned out to every device view
 * model.
 */
namespace Lorrator.LPAStatus.ViewModel
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Windows;
	using System.Windows.Documents;
	using System.Windows.Media;
	using System.Windows.Threading;
	using GalaSoft.MvvmLight.Command;
	using Lorrator.Library.MultiLingual;
	using Lorrator.Library.ViewModel;
	using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor;
	using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
	using Lorrator.LPAStatus.DataModel;
	using Lorrator.LPAUI;
	using Lorrator.LPAUI.Controls;
	using Lorrator.LPParticles.ParticleInfo;
	using Lorrator.StatusLibrary.DataEntities;
	using TP.Library.MultiLingual;

	public class StatusViewModel : INotifyPropertyChanged, IConnectionListener, IDeviceStatusControlListener
        {
            /// <summary>
            /// Null until the first UpdateOverAllLED call, which always sets it to true or false.
            /// </summary>
            private bool? allDevicesValid;
            private ObservableCollection<DeviceViewModel> devices = new ObservableCollection<DeviceViewModel>();
            private string serverName;
            /// <summary>
            /// Dispatcher of the thread that built this object; every cross-thread entry point
            /// posts its work to it.
            /// </summary>
            private readonly Dispatcher dispatcher;
            private Brush serverColour;
            private WindowState mainWindowState;
            private Visibility mainVisibility;
            /// <summary>
            /// Result format last applied to the devices, compared with the registry value to
            /// decide whether the devices must change format.
            /// </summary>
            private Format currentFormat;

            /// <summary>
            /// Typed delegates used to post methods with their arguments through
            /// Dispatcher.BeginInvoke.
            /// </summary>
            private delegate void BoolArgDelegate(bool arg);

            private delegate void VoidArgDelegate();

            private delegate void DeviceInformationArgDelegate(DeviceInformation arg);

            private delegate void DoubleArgDelegate(double arg);

            private delegate void MinimumWidthDelegate(DeviceStatusTextInfo.ContainerType container, double actualWidth);

            private delegate void StatusCollectionArgDelegate(StatusCollection arg);

            private delegate void StringArgDelegate(string arg);

            public RelayCommand LeftClickTrayIconCommand { get; private set; }

        /// <summary>
        /// The dispatcher is captured here, so construction must happen on the UI thread. This
        /// object also becomes the static listener of DeviceStatusControl, so the last one built
        /// receives size reports.
        /// </summary>
        public StatusViewModel()
        {
            currentFormat = UserRegistrySettings.ResultFormat;

            DeviceStatusControl.DeviceStatusControlListener = this;

            dispatcher = Dispatcher.CurrentDispatcher;

            LeftClickTrayIconCommand = new RelayCommand(ExecuteLeftClickTrayIcon);
            MainWindowState = WindowState.Normal;

            UpdateServerColour();

            // Fills the language selector with the translation of each available language, in list
            // order.
            List<Language> languages = AvailableLanguages.Languages;
            List<string> entries = new List<string>();
            foreach (Language language in languages)
            {
                entries.Add(language.Translation);
            }
            // settingsControlViewModel is set by a field initializer, which runs before this
            // constructor body, so it already exists here.
            this.SettingsControlViewModel.AppliedEvent += new SettingsControlViewModel.AppliedDelegate(MainWindow_AppliedOccurred);
            this.SettingsControlViewModel.LanguageSelectionControlViewModel.SetLanguages(entries);
        }

        public WindowState MainWindowState
        {
            get { return mainWindowState; }
            set
            {
                if (mainWindowState != value)
                {
                    mainWindowState = value;
                    NotifyPropertyChanged();

                    // When HideWhenMinimised is set, minimising posts the hide rather than hiding
                    // inline, so the state change is notified first.
                    if (UserRegistrySettings.HideWhenMinimised)
                    {
                        if (value == WindowState.Minimized && dispatcher != null)
                        {
                            dispatcher.BeginInvoke(DispatcherPriority.Normal, new VoidArgDelegate(MakeWindowHidden));
                        }
                    }
                }
            }
        }

        public Visibility MainVisibility
        {
            get { return mainVisibility; }
            set
            {
                if (mainVisibility != value)
                {
                    mainVisibility = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public FlowDirection LeftToRight
        {
            get
            {
                // Returns RightToLeft when the multilingual controller reports a right-to-left
                // language, otherwise LeftToRight.
                FlowDirection flow = FlowDirection.LeftToRight;
                if (MultiLingualController.Instance.LeftToRight == false)
                {
                    flow = FlowDirection.RightToLeft;
                }
                return flow;
            }
        }

        public ObservableCollection<DeviceViewModel> Devices
        {
            get { return devices; }
            set
            {
                if (value != devices)
                {
                    devices = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public Brush ServerColour
        {
            get { return serverColour; }
            set
            {
                // Brushes are compared by their string form, so a new brush of the same colour
                // raises no change notification.
                if (serverColour == null || serverColour.ToString() != value.ToString())
                {
                    serverColour = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool? AllValid
        {
            get { return allDevicesValid; }
            set
            {
                if (allDevicesValid != value)
                {
                    allDevicesValid = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ServerName
        {
            get
            {
                // A null name shows the translated unknown-server text, while the stored value
                // stays null.
                string name = serverName;
                if (name == null)
                {
                    name = StatusViewModel_Language.UnknownServerName.Text;
                }
                return name;
            }
            set
            {
                if (serverName != value)
                {
                    serverName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ServerLabelText
        {
            get
            {
                return StatusViewModel_Language.ServerLabelText.Text + ": ";
            }
        }

        public SettingsControlViewModel SettingsControlViewModel
        {
            get { return settingsControlViewModel; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Interface control

        /// <summary>
        /// A tray click restores the window only when hide-on-minimise is on, since only then does
        /// this view model hide the window.
        /// </summary>
        private void ExecuteLeftClickTrayIcon()
        {
            if (UserRegistrySettings.HideWhenMinimised)
            {
                if (dispatcher != null)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new VoidArgDelegate(MakeWindowVisible));
                }
            }
        }

        /// <summary>
        /// Shows the window, then posts the restore to Normal, so visibility changes before the
        /// window state does.
        /// </summary>
        private void MakeWindowVisible()
        {
            MainVisibility = Visibility.Visible;

            if (dispatcher != null)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new VoidArgDelegate(MakeWindowNormal));
            }
        }

        private void MakeWindowNormal()
        {
            MainWindowState = WindowState.Normal;
        }

        private void MakeWindowHidden()
        {
            MainVisibility = Visibility.Hidden;
        }
        #endregion

        #region Settings
        private SettingsControlViewModel settingsControlViewModel = new SettingsControlViewModel();

        /// <summary>
        /// Acts only when devices exist, and with none currentFormat is left as is, so a later
        /// apply still sees the change. Display settings are reapplied every time, while the format
        /// is reapplied only when it differs from currentFormat.
        /// </summary>
        private void MainWindow_AppliedOccurred()
        {
            if (devices.Count > 0)
            {
                Format format = UserRegistrySettings.ResultFormat;
                bool change = false;
                if (currentFormat != format)
                {
                    currentFormat = format;
                    change = true;
                }

                foreach (DeviceViewModel device in devices)
                {
                    SetUserPreferences(device, change);
                }
            }
        }

        /// <summary>
        /// Pushes the registry display settings onto one device; the format change defaults to on,
        /// so newly added devices always get it.
        /// </summary>
        private void SetUserPreferences(DeviceViewModel vm, bool changeResultformat = true)
        {
            vm.DropDownEnabled(UserRegistrySettings.Extended);
            vm.StatusViewModel.DescriptionVisibility = UserRegistrySettings.Description ? Visibility.Visible : Visibility.Collapsed;
            vm.StatusViewModel.ReasonVisibility = UserRegistrySettings.Reason ? Visibility.Visible : Visibility.Collapsed;
            if (changeResultformat)
            {
                vm.ChangeResultFormat();
            }
        }

        #endregion Settings
        /// <summary>
        /// CallerMemberName fills in the name of the calling property.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Maps Discovered to blue, Connected to green and Disconnected or any other state to red;
        /// nothing changes while the status data model does not exist.
        /// </summary>
        private void UpdateServerColour()
        {
            if (DataModelLocator.ServiceStatusDataModel != null)
            {
                SolidColorBrush newBrush;

                switch (DataModelLocator.ServiceStatusDataModel.Connection)
                {
                    case ServiceStatusDataModel.ConnectionState.Discovered:
                        newBrush = BrushHelper.Brush(BrushHelper.SolidType.Blue);
                        break;
                    case ServiceStatusDataModel.ConnectionState.Connected:
                        newBrush = BrushHelper.Brush(BrushHelper.SolidType.Green);
                        break;
                    case ServiceStatusDataModel.ConnectionState.Disconnected:
                    default:
                        newBrush = BrushHelper.Brush(BrushHelper.SolidType.Red);
                        break;
                }
                ServerColour = newBrush;
            }
        }

        #region IConnectionListener

        /// <summary>
        /// Ignored during shutdown; off the UI thread the call is re-posted to the dispatcher and
        /// returns at once, the same pattern the other network entry points use.
        /// </summary>
        void IConnectionListener.DiscoveredServiceName(string name)
        {
            if (ShutdownHelper.ShuttingDown == false)
            {
                //if current thread is not UI thread 
                if (dispatcher != null && dispatcher.Thread != Thread.CurrentThread)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new StringArgDelegate(ProcessDiscoveredServerName), name);
                    return;
                }

                ProcessDiscoveredServerName(name);
            }
        }

        /// <summary>
        /// The model is marked discovered before the colour is recomputed, so the colour reflects
        /// the new state.
        /// </summary>
        private void ProcessDiscoveredServerName(string name)
        {
            ServerName = name;

            DataModelLocator.ServiceStatusDataModel.Discovered();
            UpdateServerColour();
        }

        void IConnectionListener.ConnectedToService(bool connected)
        {
            if (ShutdownHelper.ShuttingDown == false)
            {
                //if current thread is not UI thread 
                if (dispatcher != null && dispatcher.Thread != Thread.CurrentThread)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new BoolArgDelegate(ProcessConnectedToService), connected);
                    return;
                }

                ProcessConnectedToService(connected);
            }
        }

        /// <summary>
        /// The model is updated before the colour and overall LED are recomputed, since both read
        /// its connection state.
        /// </summary>
        private void ProcessConnectedToService(bool connected)
        {
            if (connected)
            {
                DataModelLocator.ServiceStatusDataModel.Connected();
            }
            else
            {
                DataModelLocator.ServiceStatusDataModel.Disconnected();
            }
            UpdateServerColour();
            UpdateOverAllLED();
        }
        #endregion

        #region From Network
        internal void AddDevice(DeviceInformation status)
        {
            if (ShutdownHelper.ShuttingDown == false)
            {
                //if current thread is not UI thread 
                if (dispatcher != null && dispatcher.Thread != Thread.CurrentThread)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new DeviceInformationArgDelegate(ProcessAddDevice), status);
                    return;
                }

                ProcessAddDevice(status);
            }
        }

        /// <summary>
        /// Adds a device only if its ID is new; a repeated ID is ignored here and left to
        /// UpdateDevice. The overall LED is recomputed only when Update returns true.
        /// </summary>
        private void ProcessAddDevice(DeviceInformation status)
        {
            DeviceViewModel device = devices.FirstOrDefault(x => x.ID == status.FullInfo.ID);
            if (device == null)
            {
                device = new DeviceViewModel();
                device.Identifier(status.FullInfo.ID);

                SetUserPreferences(device);

                devices.Add(device);
                if (device.Update(status))
                {
                    UpdateOverAllLED();
                }
            }
        }

        internal void UpdateDevice(DeviceInformation status)
        {
            if (ShutdownHelper.ShuttingDown == false)
            {
                //if current thread is not UI thread 
                if (dispatcher != null && dispatcher.Thread != Thread.CurrentThread)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new DeviceInformationArgDelegate(ProcessUpdateDevice), status);

                    return;
                }
                ProcessUpdateDevice(status);
            }
        }

        /// <summary>
        /// Unknown IDs are dropped; the overall LED is recomputed only when Update returns true.
        /// </summary>
        private void ProcessUpdateDevice(DeviceInformation status)
        {
            DeviceViewModel device = devices.FirstOrDefault(x => x.ID == status.FullInfo.ID);

            if (device != null && device.Update(status))
            {
                UpdateOverAllLED();
            }
        }

        internal void UpdateDevice(StatusCollection statusCollection)
        {
            if (ShutdownHelper.ShuttingDown == false)
            {
                //if current thread is not UI thread 
                if (dispatcher != null && dispatcher.Thread != Thread.CurrentThread)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new StatusCollectionArgDelegate(ProcessUpdateResults), statusCollection);
                    return;
                }
                ProcessUpdateResults(statusCollection);
            }
        }

        /// <summary>
        /// Unlike device updates, a result collection for a known ID does not recompute the overall
        /// LED here.
        /// </summary>
        private void ProcessUpdateResults(StatusCollection statusCollection)
        {
            DeviceViewModel device = devices.FirstOrDefault(x => x.ID == statusCollection.ID);

            if (device != null)
            {
                device.Update(statusCollection);
            }
        }

        /// <summary>
        /// AllValid is false when disconnected or when any device is not working, and true
        /// otherwise; e.g. connected with devices working, working and not working gives false,
        /// while connected with no devices gives true.
        /// </summary>
        private void UpdateOverAllLED()
        {
            bool valid = true;

            if (DataModelLocator.ServiceStatusDataModel.Connection == ServiceStatusDataModel.ConnectionState.Disconnected)
            {
                valid = false;
            }
            else
            {
                foreach (DeviceViewModel device in devices)
                {
                    if (device.StatusViewModel.Working == false)
                    {
                        valid = false;
                        break;
                    }
                }
            }

            AllValid = valid;
        }
        #endregion

        /// <summary>
        /// Maps the control name to its container type; any other name is ignored.
        /// </summary>
        void IDeviceStatusControlListener.OnSizeChanged(string controlName, double actualWidth)
        {
            switch (controlName)
            {
                case "DeviceInfoContainer":
                    ProcessContainerSizeChanged(DeviceStatusTextInfo.ContainerType.Device, actualWidth);
                    break;

                case "ContaminationInfoContainer":
                    ProcessContainerSizeChanged(DeviceStatusTextInfo.ContainerType.Contamination, actualWidth);
                    break;

                case "WaterInfoContainer":
                    ProcessContainerSizeChanged(DeviceStatusTextInfo.ContainerType.Water, actualWidth);
                    break;

                case "TemperatureInfoContainer":
                    ProcessContainerSizeChanged(DeviceStatusTextInfo.ContainerType.Temperature, actualWidth);
                    break;
            }
        }

        /// <summary>
        /// Same marshalling as the network entry points, but without the shutdown check.
        /// </summary>
        private void ProcessContainerSizeChanged(DeviceStatusTextInfo.ContainerType container, double actualWidth)
        {
            //if current thread is not UI thread 
            if (dispatcher != null && dispatcher.Thread != Thread.CurrentThread)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new MinimumWidthDelegate(ProcessContainerMinWidth), container, actualWidth);

                return;
            }
            ProcessContainerMinWidth(container, actualWidth);
        }

        /// <summary>
        /// Minimum widths only grow: e.g. with a stored minimum of 120, a report of 150 sets 150
        /// for the container and every device, while a report of 100 is ignored.
        /// </summary>
        private void ProcessContainerMinWidth(DeviceStatusTextInfo.ContainerType container, double actualWidth)
        {
            if (actualWidth > DeviceStatusTextInfo.GetMinWidth(container))
            {
                DeviceStatusTextInfo.SetMinWidth(container, actualWidth);

                foreach(DeviceViewModel device in devices)
                {
                    device.UpdateDeviceInfoContainerMinWidth(container, actualWidth);
                }
            }

        }

        /// <summary>
        /// Resets each container type's minimum to 0, so widths can grow again from the next size
        /// reports.
        /// </summary>
        internal void ResetInfoContainerMinWidth()
        {
            foreach (DeviceStatusTextInfo.ContainerType container in Enum.GetValues(typeof(DeviceStatusTextInfo.ContainerType)))
            {
                ResetContainerMinWidth(container);
            }
        }

        private void ResetContainerMinWidth(DeviceStatusTextInfo.ContainerType container)
        {
            DeviceStatusTextInfo.SetMinWidth(container, 0);


            foreach (DeviceViewModel device in devices)
            {
                device.UpdateDeviceInfoContainerMinWidth(container, 0);
            }
        }
    }
}
