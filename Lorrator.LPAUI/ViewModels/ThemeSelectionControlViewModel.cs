using System.Collections.Generic;

namespace Lorrator.LPAUI.ViewModels
{
    /// <summary>
    /// The theme choice of the settings panel, starting at the saved theme.
    /// </summary>
    public class ThemeSelectionControlViewModel
    {
        public string ThemeText
        {
            get { return ThemeSelectionControlViewModel_Language.ThemeText.Text; }
        }

        /// <summary>
        /// Indexed by ThemeSelection value.
        /// </summary>
        public List<string> AvailableThemes
        {
            get
            {
                return new List<string>
                {
                    ThemeSelectionControlViewModel_Language.LightText.Text,
                    ThemeSelectionControlViewModel_Language.DarkText.Text
                };
            }
        }

        public ThemeSelection SelectedTheme { get; set; } = UserRegistrySettings.Theme;

        /// <summary>
        /// SelectedTheme as the index into AvailableThemes, for the view.
        /// </summary>
        public int SelectedIndex
        {
            get { return (int)SelectedTheme; }
            set { SelectedTheme = (ThemeSelection)value; }
        }
    }
}
