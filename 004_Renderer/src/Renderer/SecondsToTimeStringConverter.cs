/*
 * Formats a number of seconds as a clock string for one-way WPF bindings.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace Renderer
{
    public class SecondsToTimeStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed double is formatted; null or an int gives an empty string.
            if (value == null || value.GetType() != typeof(double))
                return "";

            var ts = TimeSpan.FromSeconds((double)value);
            // Hours show only when nonzero: 3725.0 gives 1:02:05 and 125.0 gives 02:05, while
            // 86400.0 gives 00:00 because whole days are dropped.
            if (ts.Hours > 0)
                return ts.Hours + ":" + ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
            else
                return ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
