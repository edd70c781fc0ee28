using System.Collections.Generic;
using TP.Library.MultiLingual;

namespace Lorrator.LPAUI.ViewModels
{
    /// <summary>
    /// The language choice of the settings panel: the offered Translation texts and the index of
    /// the chosen one.
    /// </summary>
    public class LanguageSelectionControlViewModel
    {
        public string LanguageText
        {
            get { return LanguageSelectionControlViewModel_Language.LanguageText.Text; }
        }

        public List<string> AvailableLanguages { get; private set; } = new List<string>();

        public int SelectedLanguage { get; set; }

        /// <summary>
        /// Selects the language saved in the user settings, or the first one.
        /// </summary>
        public void SetLanguages(List<string> languages)
        {
            AvailableLanguages = languages;
            SelectedLanguage = System.Math.Max(0, languages.IndexOf(UserRegistrySettings.Language));
        }
    }

    [MLClass]
    public class LanguageSelectionControlViewModel_Language
    {
        internal static readonly MLString LanguageText = new MLString("Language");
    }
}
