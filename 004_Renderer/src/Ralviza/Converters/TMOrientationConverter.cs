/*
 * Converts between orientation codes and rotation angles in degrees for WPF bindings. Convert
 * turns codes 1, 3, 6 and 8 into 0, 180, 90 and 270, and ConvertBack reverses that mapping.
 */
using System;
using System.Windows.Data;

namespace Ralviza.Converters
{
  [ValueConversion(typeof(int), typeof(int))]
  public class TMOrientationConverter : System.Windows.Data.IValueConverter
  {
    public object Convert(object value, Type targetType,
      object parameter, System.Globalization.CultureInfo culture)
    {
      // Mirrored codes 2 and 7 and any unknown code fall through to 0, so mirroring is not
      // represented.
      Int32 returnValue = 0;

      switch ((Int32)value)
      {
        case 1:  // normal orientation
          returnValue = 0;    
          break;
        case 6:  // rotate 90°
          returnValue = 90;    
          break;
        case 8:  // rotate 270°
          returnValue = 270;    
          break;
        case 3:  // rotate 180°
          returnValue = 180;    
          break;
        case 2:  // mirroring
        case 7:  // mirroring with rotation
            break;        
  
      }
      return returnValue;
    }

    public object ConvertBack(object value, Type targetType,
    object parameter, System.Globalization.CultureInfo culture)
    {
      // Any angle other than 90, 180 or 270 maps back to code 1, so converting code 2 and back
      // yields 1. A boxed value that is not an Int32 makes the cast throw.
      Int32 returnValue = 1;

      switch ((Int32)value)
      {
        case 90:  // rotate 90°
          returnValue = 6;    
          break;
        case 270:  // rotate 270°
          returnValue = 8;    
          break;
        case 180:   // rotate 180°
          returnValue = 3;    
          break;
      }
      return returnValue;
    }
  }
}
