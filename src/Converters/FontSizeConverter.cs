/*
 * Turns font size text into a number 1.1 times larger for double targets, so "12pt" becomes 1.1 ×
 * 12 = 13.2. The reverse direction is handed to WPF's own font size converter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Creative.MinecraftScan.Converters
{
    public class FontSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(double))
            {
                string sizeString;
                if ((sizeString = value as string) != null)
                {
                    // Parses with the binding's culture; text that is not a number after removing
                    // "pt" throws a FormatException.
                    return 1.1 * double.Parse(sizeString.Replace("pt", ""), culture);
                }
            }

            // Reached when the target is not double or the value is not a string; a double value
            // of 12, for example, gives null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new System.Windows.FontSizeConverter().ConvertTo(value, targetType);
        }
    }
}
