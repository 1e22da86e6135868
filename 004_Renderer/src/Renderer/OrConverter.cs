/*
 * WPF multi-binding converter that ORs the bound bool values; converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace Renderer
{
    public class OrConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        { 
            foreach (object value in values)            
            {
                // A null or non-bool value ends the scan with false, even if a later value is
                // true: {false, null, true} gives false.
                if(value == null || value.GetType() != typeof(bool))
                    return false;
                if ((bool)value == true)
                    return true;
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
