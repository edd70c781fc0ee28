namespace Lorrator.LPAView
{
    using System;
    using System.Windows;
    using System.Diagnostics;
    using MahApps.Metro;
    using TP.Library.MultiLingual;
    using Lorrator.LPAView.Models;
    using Lorrator.Library.Registry;
    using Lorrator.LPAUI;
    using Lorrator.LPAUI.ViewModels;
    using Lorrator.Library.MultiLingual;
    using Lorrator.LPAView.ViewModel;
    using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
    using Lorrator.Library.Discovery.Protocols;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, IDiscoveryStartingListener, IStatusTalker
    {
        LPAViewViewModelLocator viewModelLocator = null;

        /// <summary>
        /// The two try blocks are separate, so a failure reading the registry or theme still lets
        /// language setup and discovery run. A failure in the second block is shown and ends the app.
        /// </summary>
        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            string iso = null;

            try
            {
                // Set before any settings are read from the registry.
                ApplicationRegistry.Application = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;


                UserRegistrySettings.ReadSettings();

                ThemeSelection selection = UserRegistrySettings.Theme;
                // Light is left as it is. Any other selection looks up its theme name and applies
                // it with the Blue accent.
                if (selection != ThemeSelection.Light)
                {
                    string theme = ThemeSelectionControlViewModel_Language.AssociatedThemes[selection];
                    ThemeManager.ChangeAppStyle(Current, ThemeManager.GetAccent("Blue"), ThemeManager.GetAppTheme(theme));
                }
            }
            catch
            {
            }

            try
            {
                CommandLine.Process(e.Args);

                if (CommandLine.MultiLingualGenerationPath != null)
                {
                    // this option is to record the language associated with any generated
                    // language file, or to change the language to the specified ISO language 
                    // and then to regenerate the file
                    iso = CommandLine.MultiLingualGenerationISOLanguage;
                    // An empty or missing -mli value records generated files under "xx".
                    if (string.IsNullOrEmpty(iso))
                        iso = "xx";

                    MultiLingualController.Instance.GenerateLanguageFiles(typeof(App), iso, CommandLine.MultiLingualGenerationPath);
                }

                // The language list must exist before the saved language is matched against it and
                // before MainViewModel reads it in its constructor.
                AvailableLanguages.Generate();

                if (!string.IsNullOrEmpty(UserRegistrySettings.Language))
                {
                    foreach (Language l in AvailableLanguages.Languages)
                    {
                        // Matches on the translated name stored in the registry. If nothing
                        // matches, the current language stays.
                        if (l.Translation == UserRegistrySettings.Language)
                        {
                            MultiLingualController.Instance.ChangeLanguage(typeof(App), @".\Languages", l.Translation, l.ISO);
                            break;
                        }
                    }
                }

                // Order matters: create the data model, then the locator (which builds
                // MainViewModel at once), then initialise the data model, then start discovery, so
                // that discovered servers can be passed to the view model.
                DataModelLocator.CreateInstance();

                viewModelLocator = new LPAViewViewModelLocator();
                Lorrator.Library.ViewModel.ViewModelLocator.Instance = viewModelLocator;

                DataModelLocator.Initialise();

                DataModelLocator.ServiceDiscoveryDataModel.ServiceDiscoveryThread.DiscoveryStartingListener = this;
                DataModelLocator.ServiceDiscoveryDataModel.ServiceDiscoveryThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "LPA View");
                Shutdown(1);
            }
        }

        /// <summary>
        /// The application is shutdown
        /// </summary>
        /// Stop the other threads running
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplicationExit(object sender, ExitEventArgs e)
        {
            // Raised before the discovery thread is stopped.
            ShutdownHelper.ShuttingDown = true;

            // The model is missing when the start failed before creating it.
            DataModelLocator.ServiceDiscoveryDataModel?.ServiceDiscoveryThread.Stop();
        }

        [Conditional("DEBUG")]
        private void RelativePath(ref string path)
        {
           path = "..\\..";
        }

        #region Interface Implementations

        /// <summary>
        /// This App is returned as the status talker, and no connection listener is supplied.
        /// </summary>
        public IStatusTalker DiscoveryStarting(out IConnectionListener connectionListener)
        {
            connectionListener = null;

            return this;
        }
        #endregion Interface Implementations

       
        #region IStatusTalker

        public void DiscoveredServer(NetworkDiscoveryResponseMessage response)
        {
            // The cast gives null if the locator was never set, and the response is then dropped.
            // MainViewModel queues the work on the UI dispatcher, so this method may be called
            // from any thread.
            LPAViewViewModelLocator vml = Lorrator.Library.ViewModel.ViewModelLocator.Instance as LPAViewViewModelLocator;
            if (vml != null)
            {
                vml.MainViewModel.DiscoveredServer(response);
            }
        }
        #endregion IStatusTalker
    }
}
