/*
 * Backs the main window. It shows a detecting message until a server answers, then lists one
 * ResultViewModel per device known to the result model. DiscoveredServer queues its work onto the
 * dispatcher captured in the constructor, so the response is handled on the constructing thread
 * whichever thread calls it. When a database opens, the cached device list is thrown away and
 * Devices is raised, so the getter rebuilds it on the next read. An inaccessible database shows a
 * translated message instead. When applied settings change the result format, each device is asked
 * to reformat.
 */
namespace Lorrator.LPAView.ViewModel
{
    using System;
    using System.Windows;
    using Lorrator.LPAUI;
    using System.Windows.Threading;
    using Lorrator.LPAView.Models;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using Lorrator.LPAUI.ViewModels;
    using Lorrator.Library.Registry;
    using TP.Library.MultiLingual;
    using Lorrator.Library.MultiLingual;
    using System.Collections.ObjectModel;
    using static Lorrator.LPAView.Models.ResultModel;
    using Lorrator.Library.Discovery.Protocols;

    [MLClass]
    class MainViewModel_Language
    {
        internal static readonly MLString DetectingServerText = new MLString("Detecting Server");
        /// <summary>
        /// The {0} placeholder is filled with the database name from the discovery response.
        /// </summary>
        internal static readonly MLString DatabaseInaccessibleText = new MLString("Database {0} inaccessible");
    }

    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This delegate type lets BeginInvoke pass the response through to
        /// ProcessServerDiscovered.
        /// </summary>
        private delegate void NetworkDiscoveryDelegate(NetworkDiscoveryResponseMessage arg);

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion INotifyPropertyChanged

        public FlowDirection LeftToRight
        {
            get
            {
                // The direction is worked out from the controller on every read, and the setter
                // discards any value it is given.
                return MultiLingualController.Instance.LeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            }
            set
            {
            }
        }

        public string DetectingServer
        {
            // The translated text is fetched on each read, so a new language only shows when the
            // binding reads this property again.
            get { return MainViewModel_Language.DetectingServerText.Text; }
        }

        public Visibility DetectingServerVisibility
        {
            get { return detectingServerVisibility; }
            set
            {
                if (detectingServerVisibility != value)
                {
                    detectingServerVisibility = value;
                    NotifyPropertyChanged("DetectingServerVisibility");
                }
            }
        }
        /// <summary>
        /// The default Visibility value is Visible, so the detecting message shows from the start
        /// until the first server response is handled.
        /// </summary>
        Visibility detectingServerVisibility;

        public string DatabaseInaccessible
        {
            get { return databaseInaccessible; }
            set
            {
                if (databaseInaccessible != value)
                {
                    databaseInaccessible = value;
                    NotifyPropertyChanged("DatabaseInaccessible");
                }
            }
        }

        public Visibility DatabaseInaccessibleVisibility
        {
            get { return databaseInaccessibleVisibility; }
            set
            {
                if (databaseInaccessibleVisibility != value)
                {
                    databaseInaccessibleVisibility = value;
                    NotifyPropertyChanged("DatabaseInaccessibleVisibility");
                }
            }
        }

        /// <summary>
        /// The database message stays hidden until a response reports the database as inaccessible.
        /// </summary>
        Visibility databaseInaccessibleVisibility = Visibility.Collapsed;
        string databaseInaccessible = string.Empty;

        ObservableCollection<ResultViewModel> devices;
        public ObservableCollection<ResultViewModel> Devices
        {
            get
            {
                // The list is built on first read, and again after a successful database open sets
                // the field back to null.
                if (devices == null)
                {
                    devices = new ObservableCollection<ResultViewModel>();

                    // A null device list leaves an empty collection, which stays cached until the
                    // next successful open.
                    List<string> devicesList = DataModelLocator.ResultModel.Devices;
                    if (devicesList != null)
                    {
                        foreach (string device in devicesList)
                        {
                            ResultViewModel r = new ResultViewModel(device);
                            devices.Add(r);

                            // and repopulate the device
                            List<Lorrator.StatusLibrary.DataEntities.StatusResult> results = DataModelLocator.ResultModel.Results(device);
                            // Each device view is filled with that device's stored results as soon
                            // as it is created.
                            r.Results(results);
                        }
                    }
                }

                return devices;
            }
        }

        #region Setting Sections
        SettingsControlViewModel settingsControlViewModel = new SettingsControlViewModel();
        public SettingsControlViewModel SettingsControlViewModel { get { return settingsControlViewModel; } }

        #endregion

        // record the format set at the start, this will be to record any changes
        // required by the user.
        private Lorrator.LPParticles.ParticleInfo.Format currentFormat;

        public MainViewModel()
        {
            // This captures the dispatcher of the constructing thread, which is where
            // DiscoveredServer later sends its work.
            this.dispatcher = Dispatcher.CurrentDispatcher;

            // This starting format is the baseline that AppliedOccurred compares against, so only
            // a real change triggers reformatting.
            this.currentFormat = UserRegistrySettings.ResultFormat;

            List<Language> languages = AvailableLanguages.Languages;
            List<String> languagesAsStrings = new List<string>();
            foreach (Language l in languages)
            {
                languagesAsStrings.Add(l.Translation);
            }

            SettingsControlViewModel.AppliedEvent += new SettingsControlViewModel.AppliedDelegate(AppliedOccurred);
            SettingsControlViewModel.LanguageSelectionControlViewModel.SetLanguages(languagesAsStrings);
        }

        private void AppliedOccurred()
        {
            // only care about the result format portion
            Lorrator.LPParticles.ParticleInfo.Format f = UserRegistrySettings.ResultFormat;
            // If the format is unchanged, applying other settings touches no device.
            if (this.currentFormat != f)
            {
                this.currentFormat = f;
                // Reading Devices here builds the list first if it has not been built yet.
                foreach (ResultViewModel r in this.Devices)
                    r.ChangeResultFormat();
            }
        }

        #region Private Methods
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Exposed View Properties

        private readonly Dispatcher dispatcher;

        /// <summary>
        /// Control the state of the main window
        /// </summary>
        public WindowState MainWindowState
        {
            get { return mainWindowState; }
            set
            {
                if (mainWindowState != value)
                {
                    mainWindowState = value;
                    NotifyPropertyChanged("MainWindowState");
                }
            }
        }
        /// <summary>
        /// The default WindowState value is Normal until a new state is set.
        /// </summary>
        WindowState mainWindowState;
        #endregion Exposed View Properties

        public void DiscoveredServer(NetworkDiscoveryResponseMessage response)
        {
            // BeginInvoke queues the work and returns at once, so the caller does not wait for the
            // database to open.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new NetworkDiscoveryDelegate(ProcessServerDiscovered), response);
        }

        private void ProcessServerDiscovered(NetworkDiscoveryResponseMessage response)
        {
            OpenDatabaseResult r = DataModelLocator.ResultModel.OpenDatabase(response.Server, response.DatabaseServer,response.Database);
            // The detecting message is hidden whatever OpenDatabase returns, including results not
            // handled in the switch below.
            DetectingServerVisibility = Visibility.Collapsed;
            switch (r)
            {
                case OpenDatabaseResult.OK:
                    // Clearing the field forces the Devices getter to rebuild from the newly
                    // opened database when the binding reacts to the notification.
                    devices = null;
                    NotifyPropertyChanged("Devices");
                    // A message left by an earlier inaccessible answer no longer holds.
                    DatabaseInaccessibleVisibility = Visibility.Collapsed;
                    break;

                case OpenDatabaseResult.AccessDBInaccessible:
                    DatabaseInaccessible = string.Format(MainViewModel_Language.DatabaseInaccessibleText.Text, response.Database);
                    DatabaseInaccessibleVisibility = Visibility.Visible;
                    break;
            }
        }
    }
}
