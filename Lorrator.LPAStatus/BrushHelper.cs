/*
 * Turns one of four status colour names into a new SolidColorBrush each call: red (255,0,0), amber
 * (255,191,0), blue (0,0,255) and green at half intensity (0,128,0). An enum value outside these
 * four returns null.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;

namespace Lorrator.LPAStatus
{
    public class BrushHelper
    {
        public enum SolidType
        {
            Red,
            Amber,
            Green,
            Blue
        }

        public static SolidColorBrush Brush(SolidType type)
        {
            SolidColorBrush brush = null;

            switch (type)
            {
                case SolidType.Red:
                    brush = new SolidColorBrush(Color.FromRgb(0xff, 0, 0));
                    break;
                case SolidType.Amber:
                    brush = new SolidColorBrush(Color.FromRgb(0xff, 0xbf, 0));
                    break;
                case SolidType.Blue:
                    brush = new SolidColorBrush(Color.FromRgb(0, 0, 0xff));
                    break;
                case SolidType.Green:
                    brush = new SolidColorBrush(Color.FromRgb(0, 0x80, 0));
                    break;
            }

            return brush;
        }
    }
}
