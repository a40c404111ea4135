/*
 * A WPF validation rule that converts the bound value to an int. It rejects values outside the
 * inclusive range from Min to Max. On failure it returns a message that uses ObjectName and the
 * two bounds.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Calmedor.Common.GUI.Helpers
{
    public class RangeValidator : ValidationRule
    {
        private int _min;

        private int _max;

        private string _objectName;

        public int Min
        {
            get => _min;
            set => _min = value;
        }

        public int Max
        {
            get => _max;
            set => _max = value;
        }

        public string ObjectName
        {
            get => _objectName;
            set => _objectName = value;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int input;
            try
            {
                // Convert.ToInt32 turns null into 0 and rounds doubles, so 3.7 becomes 4. Other
                // exceptions, such as InvalidCastException, are not caught here.
                input = Convert.ToInt32(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return new ValidationResult(false, string.Format(@"{0} value must be between {1} and {2}.",
                                                                 ObjectName, Min, Max));
            }
            // Both bounds are inclusive. With Min 1 and Max 10, both 1 and 10 pass, while 11 fails
            // with the same message as bad text.
            if (input < Min || input > Max)
                return new ValidationResult(false, string.Format(@"{0} value must be between {1} and {2}.",
                                                                 ObjectName, Min, Max));
            return ValidationResult.ValidResult;
        }
    }
}
