/*
 * Starts the status application and keeps it supplied with its data models and background threads.
 * On startup it reads the user registry settings and applies a stored non-zero theme, reads the
 * command line, optionally writes language files, and switches to the saved language when it
 * matches one of the available languages. It then creates the data and view model locators and
 * starts the status comms thread and the service discovery thread. On exit it raises the shutdown
 * flag and stops both threads. It also answers the discovery thread's DiscoveryStarting call,
 * handing it the comms thread as talker and the status view model as connection listener.
 */
using System;
using System.Windows;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
using Lorrator.LPAStatus.DataModel;
using Lorrator.LPAStatus.ViewModel;
using Lorrator.Library.ViewModel;
using Lorrator.LPAUI;
using TP.Library.MultiLingual;
using Lorrator.Library.MultiLingual;
using MahApps.Metro;
using Lorrator.Library.Registry;

namespace Lorrator.LPAStatus
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, IDiscoveryStartingListener
    {
        private StatusViewModelLocator viewModelLocator;

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            // Any error reading settings or applying the theme is swallowed, so startup goes on
            // with the default look.
            try
            {
                ApplicationRegistry.Application = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;

                UserRegistrySettings.ReadSettings();

                // A theme of 0 keeps the default style; any other value is used as a key into
                // AssociatedThemes, always with the Blue accent.
                if (UserRegistrySettings.Theme != 0)
                {
                    var appTheme = ThemeSelectionControlViewModel_Language.AssociatedThemes[UserRegistrySettings.Theme];
                    ThemeManager.ChangeAppStyle(Current,
                               ThemeManager.GetAccent("Blue"),
                               ThemeManager.GetAppTheme(appTheme));
                }
            }
            catch
            {
            }

            try
            {
                CommandLine.Process(e.Args);

                // Language file generation happens only when -mlp was given; without -mli the
                // files are written under the ISO code "xx".
                if (CommandLine.MultiLingualGenerationPath != null)
                {
                    string iso = CommandLine.MultiLingualGenerationISOLanguage;

                    if (string.IsNullOrEmpty(iso))
                        iso = "xx";

                    MultiLingualController.Instance.GenerateLanguageFiles(typeof(App),
                                                                          iso,
                                                                          CommandLine.MultiLingualGenerationPath);
                }

                AvailableLanguages.Generate();

                // The saved language is matched against each Translation; if none matches, the
                // language is left unchanged.
                if (!string.IsNullOrEmpty(UserRegistrySettings.Language))
                {
                    foreach (Language l in AvailableLanguages.Languages)
                    {
                        if (l.Translation == UserRegistrySettings.Language)
                        {
                            MultiLingualController.Instance.ChangeLanguage(typeof(App),
                                                                           ".\\Languages",
                                                                           l.Translation,
                                                                           l.ISO);
                            break;
                        }
                    }
                }

                DataModelLocator.CreateInstance();

                viewModelLocator = new StatusViewModelLocator();

                // DiscoveryStarting reads this shared instance, so it is assigned before the
                // discovery thread is started.
                ViewModelLocator.Instance = viewModelLocator;

                DataModelLocator.ServiceStatusDataModel.StatusCommsThread.Start();

                // The listener must be set before Start so the thread can call back into
                // DiscoveryStarting.
                DataModelLocator.ServiceDiscoveryDataModel.ServiceDiscoveryThread.DiscoveryStartingListener = this;
                DataModelLocator.ServiceDiscoveryDataModel.ServiceDiscoveryThread.Start();
            }
            catch (Exception ex)
            {
                // Without its data models and threads the app cannot work, so the failure is shown
                // and the app ends.
                MessageBox.Show(ex.Message, "LPA Status");
                Shutdown(1);
            }
        }

        private void ApplicationExit(object sender, ExitEventArgs e)
        {
            // The flag is raised before the threads are told to stop.
            ShutdownHelper.ShuttingDown = true;

            // The models are missing when the start failed before creating them.
            DataModelLocator.ServiceDiscoveryDataModel?.ServiceDiscoveryThread.Stop();

            DataModelLocator.ServiceStatusDataModel?.StatusCommsThread.Stop();
        }

        /// <summary>
        /// Always returns the comms thread; connectionListener stays null unless the current
        /// locator is a StatusViewModelLocator whose StatusViewModel implements
        /// IConnectionListener.
        /// </summary>
        public IStatusTalker DiscoveryStarting(out IConnectionListener connectionListener)
        {
            var commsThread = DataModelLocator.ServiceStatusDataModel.StatusCommsThread;
            connectionListener = null;

            object o = ViewModelLocator.Instance;

            if(o is StatusViewModelLocator)
            {
                object statusViewModel = (o as StatusViewModelLocator).StatusViewModel;

                if(statusViewModel is IConnectionListener)
                {
                    connectionListener = statusViewModel as IConnectionListener;
                }
            }

            return commsThread;
        }
    }
}
