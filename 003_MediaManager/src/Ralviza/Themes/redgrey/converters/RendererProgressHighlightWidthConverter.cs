/*
 * Turns a progress value into a highlight width by scaling the current value's share of the min to
 * max range by the control width. It returns 0 when fewer than four inputs arrive or the range is
 * empty, and supports only one-way use.
 */
using System;
using System.Windows.Data;

namespace Ralviza.Themes.redgrey.converters
{
    [ValueConversion(typeof(double), typeof(double))]
    public class RendererProgressHighlightWidthConverter : IMultiValueConverter
    {
        /* EXPECTED INPUTS:
        *  Value 0: minimum
        *  Value 1: maximum
        *  Value 2: current value
        *  Value 3: control width
        */
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.Length < 4)
            {
                return 0.0;
            }

            double min = (double)value[0];
            double max = (double)value[1];
            double cur = (double)value[2];
            double width = (double)value[3];

            if (max - min <= 0)
            {
                return 0.0;
            }

            // With min 0, max 200, cur 50 and width 400, this gives 50 / 200 * 400 = 100. The
            // result is not clamped, so a cur above max gives more than the width.
            return ((cur - min) / (max - min) * width);
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
