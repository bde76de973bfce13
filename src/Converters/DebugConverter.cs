/*
 * Provides a binding converter that breaks into the debugger on every conversion in either
 * direction and passes the value through unchanged. A markup extension hands XAML the one shared
 * instance, so a binding can be paused and inspected without changing its result.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Creative.MinecraftScan.Converters
{
    public class DebugConverter : IValueConverter
    {
        public static DebugConverter Instance = new DebugConverter();

        private DebugConverter()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Debugger.Break();
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Debugger.Break();
            return value;
        }
    }

    public class DebugExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return DebugConverter.Instance;
        }
    }
}
