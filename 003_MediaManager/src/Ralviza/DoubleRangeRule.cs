/*
 * Validates bound text as a double lying inclusively between Min and Max, and fails with a message
 * that includes both limits.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using MediaManager.Locale;

namespace Ralviza
{
    public class DoubleRangeRule : ValidationRule
    {
        public double Min { get; set; }
        public double Max { get; set; }

        public override ValidationResult Validate(object value,
            CultureInfo cultureInfo)
        {
            bool conv_ok = true;
            double number = 0;

            try
            {
                // A null or non-string value throws here and is caught as a failed conversion; an
                // empty string skips parsing, so it passes only when 0 lies within Min and Max.
                if (((string)value).Length > 0)
                    number = Double.Parse((String)value);
            }
            catch (Exception)
            {
                conv_ok = false;
            }
            if (!conv_ok || number < Min || number > Max)
            {
                return new ValidationResult(false,
                string.Format(UIStrings.IntegerValidatorError, Min, Max));
            }
            return new ValidationResult(true, null);
        }
    }
}
