// Stands in for MahApps.Metro's MetroWindow (MahApps.Metro 1.x is not served here): a plain
// Window whose background, text and border follow the theme and accent that ThemeManager applies.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public MetroWindow()
        {
            SetResourceReference(BackgroundProperty, ThemeManager.WhiteBrushKey);
            SetResourceReference(ForegroundProperty, ThemeManager.BlackBrushKey);
            SetResourceReference(BorderBrushProperty, ThemeManager.AccentColorBrushKey);
        }
    }
}
