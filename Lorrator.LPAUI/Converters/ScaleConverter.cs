using System;
using System.Globalization;
using System.Windows.Data;

namespace Lorrator.LPAUI.Converters
{
    /// <summary>
    /// Multiplies a double by a configurable factor and can render the result through a composite
    /// format string, for one-way bindings only.
    /// </summary>
    public class ScaleConverter : IValueConverter
    {
        public double Factor { get; set; }

        public string Format
        {
            get
            {
                return format;

            }

            set
            {
                // The setter wraps the value in braces. With Factor 2 and Format "0:F1", an input
                // of 1.26 becomes 2.52 and then "2.5".
                format = "{" + value + "}";
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                object convertedValue = value;
                if (value is double dValue)
                {
                    // A Factor of zero, which is the default, means no scaling rather than a zero
                    // result.
                    if (Factor != 0.0)
                    {
                        dValue = dValue * Factor;
                        convertedValue = dValue;
                    }

                    if (Format != null)
                    {

                        convertedValue = string.Format(Format, dValue);
                    }
                }
                return convertedValue;
            }
            // Null becomes an empty string. Values that are not doubles are returned unchanged.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private string format;
    }
}
