// Stands in for MahApps.Metro's ThemeManager, Accent and AppTheme (MahApps.Metro 1.x is not
// served here): an accent and an application theme are each one resource dictionary, and
// ChangeAppStyle swaps the ones in the application's merged dictionaries.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MahApps.Metro
{
    public class Accent
    {
        public string Name { get; set; }
        public ResourceDictionary Resources { get; set; }
    }

    public class AppTheme
    {
        public string Name { get; set; }
        public ResourceDictionary Resources { get; set; }
    }

    public static class ThemeManager
    {
        public const string AccentColorBrushKey = "AccentColorBrush";
        public const string WhiteBrushKey = "WhiteBrush";
        public const string BlackBrushKey = "BlackBrush";

        private static readonly List<Accent> accents = new List<Accent>
        {
            NewAccent("Blue", Color.FromRgb(0x11, 0x9E, 0xDA)),
        };

        private static readonly List<AppTheme> appThemes = new List<AppTheme>
        {
            NewAppTheme("BaseLight", Colors.White, Colors.Black),
            NewAppTheme("BaseDark", Color.FromRgb(0x25, 0x25, 0x25), Colors.White),
        };

        /// <summary>
        /// Null when no accent has that name.
        /// </summary>
        public static Accent GetAccent(string accentName)
        {
            return accents.FirstOrDefault(a => a.Name == accentName);
        }

        /// <summary>
        /// Null when no theme has that name.
        /// </summary>
        public static AppTheme GetAppTheme(string appThemeName)
        {
            return appThemes.FirstOrDefault(t => t.Name == appThemeName);
        }

        /// <summary>
        /// Replaces whichever accent and theme dictionaries the application holds by the new ones;
        /// a null accent or theme leaves that part as it is.
        /// </summary>
        public static void ChangeAppStyle(Application app, Accent newAccent, AppTheme newTheme)
        {
            var merged = app.Resources.MergedDictionaries;
            if (newAccent != null)
            {
                foreach (var accent in accents)
                {
                    merged.Remove(accent.Resources);
                }
                merged.Add(newAccent.Resources);
            }
            if (newTheme != null)
            {
                foreach (var theme in appThemes)
                {
                    merged.Remove(theme.Resources);
                }
                merged.Add(newTheme.Resources);
            }
        }

        private static Accent NewAccent(string name, Color colour)
        {
            var resources = new ResourceDictionary();
            resources[AccentColorBrushKey] = new SolidColorBrush(colour);
            return new Accent { Name = name, Resources = resources };
        }

        private static AppTheme NewAppTheme(string name, Color background, Color text)
        {
            var resources = new ResourceDictionary();
            resources[WhiteBrushKey] = new SolidColorBrush(background);
            resources[BlackBrushKey] = new SolidColorBrush(text);
            return new AppTheme { Name = name, Resources = resources };
        }
    }
}
