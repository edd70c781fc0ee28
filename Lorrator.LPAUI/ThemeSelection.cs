using System.Collections.Generic;
using TP.Library.MultiLingual;

namespace Lorrator.LPAUI
{
    /// <summary>
    /// Stored as its int value; Light (0) keeps the style the application declares.
    /// </summary>
    public enum ThemeSelection
    {
        Light,
        Dark
    }

    [MLClass]
    public class ThemeSelectionControlViewModel_Language
    {
        internal static readonly MLString ThemeText = new MLString("Theme");
        internal static readonly MLString LightText = new MLString("Light");
        internal static readonly MLString DarkText = new MLString("Dark");

        /// <summary>
        /// The MahApps application theme applied for each selection.
        /// </summary>
        public static readonly Dictionary<ThemeSelection, string> AssociatedThemes = new Dictionary<ThemeSelection, string>
        {
            { ThemeSelection.Light, "BaseLight" },
            { ThemeSelection.Dark, "BaseDark" }
        };
    }
}
