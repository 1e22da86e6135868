/*
 * Checks that bound text parses as an Int32 within the inclusive Min to Max range, and otherwise
 * fails with a message that includes the limits.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using MediaManager.Locale;

namespace Ralviza
{
    public class IntegerRangeRule : ValidationRule
    {
        public int Min { get; set; }
        public int Max { get; set; }

        public override ValidationResult Validate(object value,
            CultureInfo cultureInfo)
        {
            bool conv_ok = true;
            int number = 0;

            try
            {
                // Int32.Parse uses the current culture, not cultureInfo; text such as "2.5" or a
                // number too large for Int32 throws and is reported as invalid.
                if (((string)value).Length > 0)
                    number = Int32.Parse((String)value);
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
