/*
 * Backs the settings panel. Three child view models hold the language, theme and result-format
 * choices, and the Apply command copies them into UserRegistrySettings, writes them and raises
 * AppliedEvent. The result-format choice starts from the stored setting when the view model is
 * built. The language class at the end supplies the panel's label and button text.
 */
using GalaSoft.MvvmLight.Command;
using Lorrator.LPAUI;
using Lorrator.LPAUI.ViewModels;
using TP.Library.MultiLingual;

namespace Lorrator.LPAView.ViewModel
{
    public class SettingsControlViewModel : CollapsibleViewModel
    {
        #region Events

        public delegate void AppliedDelegate();

        public event AppliedDelegate AppliedEvent;

        #endregion Events

        #region Public Properties

        public RelayCommand ApplyCommand { get; set; }

        LanguageSelectionControlViewModel languageSelectionControlViewModel = new LanguageSelectionControlViewModel();

        ThemeSelectionControlViewModel themeSelectionControlViewModel = new ThemeSelectionControlViewModel();

        ResultFormatSelectionControlViewModel resultFormatSelectionControlViewModel = new ResultFormatSelectionControlViewModel();

        #endregion Public Properties

        #region Constructor

        public SettingsControlViewModel()
        {
            LabelText(SettingsControlViewModel_Language.SettingsText.Text, true);
            // The stored format enum is cast to an integer for the selector, and ExecuteApply
            // casts it back, so the selector's values must follow the enum's numbering.
            ResultFormatSelectionControlViewModel.SelectedResultFormat = (int)LPAUI.UserRegistrySettings.ResultFormat;
            ApplyCommand = new RelayCommand(() => ExecuteApply());
        }

        #endregion Constructor

        #region Public Methods

        public LanguageSelectionControlViewModel LanguageSelectionControlViewModel
        {
            get
            {
                return languageSelectionControlViewModel;
            }
        }

        public string ApplyText
        {
            get
            {
                return SettingsControlViewModel_Language.ApplyText.Text;
            }
        }

        public ThemeSelectionControlViewModel ThemeSelectionControlViewModel
        {
            get
            {
                return themeSelectionControlViewModel;
            }
        }

        public ResultFormatSelectionControlViewModel ResultFormatSelectionControlViewModel
        {
            get
            {
                return resultFormatSelectionControlViewModel;
            }
        }

        public void ExecuteApply()
        {
            // SelectedLanguage is used as an index into AvailableLanguages, so it must lie within
            // that list's range or this line throws.
            LPAUI.UserRegistrySettings.Language = LanguageSelectionControlViewModel.AvailableLanguages[LanguageSelectionControlViewModel.SelectedLanguage];
            LPAUI.UserRegistrySettings.Theme = ThemeSelectionControlViewModel.SelectedTheme;
            LPAUI.UserRegistrySettings.ResultFormat = (LPParticles.ParticleInfo.Format) ResultFormatSelectionControlViewModel.SelectedResultFormat;
            // Runs before AppliedEvent is raised, so handlers run only after all three values have
            // been written.
            LPAUI.UserRegistrySettings.WriteSettings();
            if (this.AppliedEvent != null)
            {
                this.AppliedEvent();
            }
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Supplies the text that the constructor passes to LabelText and that ApplyText returns.
    /// </summary>
    [MLClass]
    public class SettingsControlViewModel_Language
    {
        internal static readonly MLString SettingsText = new MLString(@"Settings");
        internal static readonly MLString ApplyText = new MLString(@"Apply");
    }
}
