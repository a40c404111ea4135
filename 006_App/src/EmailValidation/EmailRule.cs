/*
 * A WPF validation rule that passes text to the shared email helper and reports a localized
 * invalid-email message when the helper rejects it.
 */
namespace EmailValidation
{
    using Calmedor.Common.GUI.Helpers;
    using Calmedor.Localization;
    using System.Globalization;
    using System.Windows.Controls;

    internal class EmailRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A value that is not a string arrives as null.
            if (!EmailValidatorHelper.Validate(value as string))
            {
                return new ValidationResult(false, ResourceNames.EmailValidator_InvalidEmail.ToString());
            }

            return ValidationResult.ValidResult;
        }
    }
}
