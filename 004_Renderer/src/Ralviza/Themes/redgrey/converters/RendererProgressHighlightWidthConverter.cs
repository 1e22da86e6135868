using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;

namespace Ralviza.Themes.redgrey.converters
{
    [ValueConversion(typeof(double), typeof(double))]
    public class RendererProgressHighlightWidthConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects four doubles in the order minimum, maximum, current value and available width.
        /// Any other boxed type makes the cast throw.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns zero while the binding supplies fewer than four values.
            if (value.Length < 4)
            {
                return 0.0;
            }

            double minimum        = (double)value[0];
            double maximum        = (double)value[1];
            double currentValue   = (double)value[2];
            double parentMaxWidth = (double)value[3];

            //
            // If minimum is greater then or equal to maximum, we will have a divide by zero error,
            // so return the minimal output.
            //
            if (maximum - minimum <= 0)
                return 0.0;

            // The value is offset by the minimum. For example, 0 to 200 with current 50 and width
            // 400 gives 100, and 100 to 200 with current 150 gives 200.
            return (currentValue - minimum) / (maximum - minimum) * parentMaxWidth;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
