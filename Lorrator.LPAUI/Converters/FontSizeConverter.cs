/*
 * Turns a Label into a font size computed from a comma-separated expression passed as the
 * converter parameter. Tokens are read left to right. "ActualHeight" and "FontSize" load a running
 * value from the label, and "Full" clears it. Any other token is an operator character followed by
 * a number, applied to the running value, or to FontSize when none is loaded. Without a parameter
 * the label's FontSize is returned, and values that are not a Label pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;

namespace Lorrator.LPAUI.Converters
{
    public class FontSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Label lbl)
            {
                if (parameter is string param)
                {
                    double? result = null;

                    // For "ActualHeight,x0.5,+2" on a label 40 high, the running value goes 40,
                    // then 20, then 22. Token names must match exactly, including case.
                    foreach (string item in param.Split(','))
                    {
                        switch (item)
                        {
                            case "ActualHeight":
                                {
                                    result = lbl.ActualHeight;
                                    continue;
                                }

                            // "Full" clears the running value, so the next arithmetic token
                            // applies to the label's FontSize instead of the running value.
                            case "Full":
                                {
                                    result = null;
                                    continue;
                                }

                            case "FontSize":
                                {
                                    result = lbl.FontSize;
                                    continue;
                                }

                            default:
                                {
                                    // With no base value yet, the token applies to FontSize;
                                    // "x2" alone returns twice the font size.
                                    if( result == null )
                                    {
                                        result = lbl.FontSize;
                                    }

                                    // The first character is the operator, and the rest is parsed
                                    // with the current culture's number rules. An operator other
                                    // than x, /, + or - leaves the value as it was.
                                    if (double.TryParse(item.Substring(1), out double factor))
                                    {
                                        switch (item[0])
                                        {
                                            case 'x':
                                                result *= factor;
                                                break;

                                            case '/':
                                                result /= factor;
                                                break;

                                            case '+':
                                                result += factor;
                                                break;

                                            case '-':
                                                result -= factor;
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // A token whose remainder is not a number resets the
                                        // running value to FontSize instead of failing the
                                        // binding.
                                        result = lbl.FontSize;
                                        break;
                                    }

                                    break;
                                }
                        }
                    }

                    // The result is a nullable double, so a parameter ending in "Full" returns
                    // null.
                    return result;
                }
                else
                {
                    return lbl.FontSize;
                }
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
