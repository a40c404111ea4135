/*
 * A WPF validation rule that hands the raw bound value, without casting it, to the IP address list
 * helper and reports a localized invalid-IP message on failure.
 */
namespace IpAddressValidation
{
    using Calmedor.Common.GUI.Helpers;
    using Calmedor.Localization;
    using System.Globalization;
    using System.Windows.Controls;

    class IpAddressRule : ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!IPAddressesListValidatorHelper.Validate(value))
            {
                return new ValidationResult(false, ResourceNames.UI_settingsForm_InvalidIP.ToString());
            }
            return ValidationResult.ValidResult;
        }
    }
}
