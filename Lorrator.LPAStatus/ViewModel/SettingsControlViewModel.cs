/*
 * Settings panel that groups language, theme, device and result format choices, starting out
 * collapsed. The constructor loads the device options and the result format from
 * UserRegistrySettings. ExecuteApply, bound to ApplyCommand, copies every choice back, resets the
 * status view's info container widths when Reason is switched off, writes the settings and then
 * raises AppliedEvent. The hide-when-minimized option is also copied to UserRegistrySettings as
 * soon as it changes, through the device settings view model's event. WriteSettings is called only
 * in ExecuteApply.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Lorrator.LPAUI.ViewModels;
using TP.Library.MultiLingual;
using GalaSoft.MvvmLight.Messaging;
using MahApps.Metro;
using Lorrator.LPAUI;

namespace Lorrator.LPAStatus.ViewModel
{
    public class SettingsControlViewModel : CollapsibleViewModel
    {
        /// <summary>
        /// AppliedEvent is raised after the settings have been written, so subscribers read the new
        /// values.
        /// </summary>
        public delegate void AppliedDelegate();
        public event AppliedDelegate AppliedEvent;

        public RelayCommand ApplyCommand { get; set; }

        public string ApplyText
        {
            get
            {
                return SettingsControlViewModel_Language.ApplyText.Text;
            }
        }

        public LanguageSelectionControlViewModel LanguageSelectionControlViewModel
        {
            get
            {
                return languageSelectionControlViewModel;
            }
        }

        public ThemeSelectionControlViewModel ThemeSelectionControlViewModel
        {
            get
            {
                return themeSelectionControlViewModel;
            }
        }

        public DeviceSettingsControlViewModel DeviceSettingsControlViewModel
        {
            get
            {
                return deviceSettingsControlViewModel;
            }
        }

        public ResultFormatSelectionControlViewModel ResultFormatSelectionControlViewModel
        {
            get
            {
                return resultFormatSelectionControlViewModel;
            }
        }

        /// <summary>
        /// Created in the constructor so its HideWhenMinimizedEvent can be hooked up straight away.
        /// </summary>
        private DeviceSettingsControlViewModel deviceSettingsControlViewModel;

        private LanguageSelectionControlViewModel languageSelectionControlViewModel = new LanguageSelectionControlViewModel();
        private ThemeSelectionControlViewModel themeSelectionControlViewModel = new ThemeSelectionControlViewModel();
        private ResultFormatSelectionControlViewModel resultFormatSelectionControlViewModel = new ResultFormatSelectionControlViewModel();

        public SettingsControlViewModel()
        {
            LabelText(SettingsControlViewModel_Language.SettingsText.Text, true);

            // The panel starts collapsed until the user opens it.
            ContentInitiallyVisible = false;

            DropDownViewModel.DescriptionVisible = System.Windows.Visibility.Visible;

            deviceSettingsControlViewModel = new DeviceSettingsControlViewModel();
            // Each change updates UserRegistrySettings right away, without waiting for Apply.
            deviceSettingsControlViewModel.HideWhenMinimizedEvent += HideWhenMinimizedEvent;

            deviceSettingsControlViewModel.DescriptionRequired = UserRegistrySettings.Description;
            deviceSettingsControlViewModel.ReasonRequired = UserRegistrySettings.Reason;
            deviceSettingsControlViewModel.ExtendedRequired = UserRegistrySettings.Extended;
            deviceSettingsControlViewModel.HideWhenMinimized = UserRegistrySettings.HideWhenMinimised;

            // The stored format enum is used as an int index; ExecuteApply casts the index back to
            // the enum.
            ResultFormatSelectionControlViewModel.SelectedResultFormat = (int)UserRegistrySettings.ResultFormat;

            ApplyCommand = new RelayCommand(ExecuteApply);
        }

        private void HideWhenMinimizedEvent(bool hide)
        {
            UserRegistrySettings.HideWhenMinimised = hide;
        }

        public void ExecuteApply()
        {
            // The stored value is the list entry at the selected index; at startup this is matched
            // against each language's Translation.
            UserRegistrySettings.Language = LanguageSelectionControlViewModel.AvailableLanguages[LanguageSelectionControlViewModel.SelectedLanguage];

            UserRegistrySettings.Theme = ThemeSelectionControlViewModel.SelectedTheme;

            UserRegistrySettings.Description = deviceSettingsControlViewModel.DescriptionRequired;

            UserRegistrySettings.ResultFormat = (Lorrator.LPParticles.ParticleInfo.Format)ResultFormatSelectionControlViewModel.SelectedResultFormat;

            // This check must run before Reason is overwritten below; widths are reset only when
            // Reason changes from true to false.
            if(deviceSettingsControlViewModel.ReasonRequired != UserRegistrySettings.Reason)
            {
                if (!deviceSettingsControlViewModel.ReasonRequired)
                {
                    // The reset happens only when the active locator is the status application's
                    // locator.
                    if(Library.ViewModel.ViewModelLocator.Instance is StatusViewModelLocator)
                    {
                        (Library.ViewModel.ViewModelLocator.Instance as StatusViewModelLocator).StatusViewModel.ResetInfoContainerMinWidth();
                    }
                }
            }

            UserRegistrySettings.Reason = deviceSettingsControlViewModel.ReasonRequired;
            UserRegistrySettings.Extended = deviceSettingsControlViewModel.ExtendedRequired;
            UserRegistrySettings.HideWhenMinimised = deviceSettingsControlViewModel.HideWhenMinimized;

            // All values are written together, once, after every field has been set.
            UserRegistrySettings.WriteSettings();

            // With no subscribers the event is null, so it is checked before it is raised.
            if ( AppliedEvent!= null )
            {
                AppliedEvent();
            }
        }
    }

    /// <summary>
    /// Translatable labels for the settings panel, with English defaults "Settings" and "Apply".
    /// </summary>
    [MLClass]
    public class SettingsControlViewModel_Language
    {
        internal static readonly MLString SettingsText = new MLString("Settings");

        internal static readonly MLString ApplyText = new MLString("Apply");
    }
}
