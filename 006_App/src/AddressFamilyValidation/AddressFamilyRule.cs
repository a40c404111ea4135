/*
 * A WPF validation rule that rejects input the shared network helper does not accept as an IP
 * address of the configured family, reporting a localized invalid-IP message.
 */
namespace AddressFamilyValidation
{
    using Calmedor.Common;
    using Calmedor.Localization;
    using System.Globalization;
    using System.Net.Sockets;
    using System.Windows.Controls;

    class AddressFamilyRule : ValidationRule
    {
        public AddressFamily AddressFamily { get; set; }

        public bool Required { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A value that is not a string reaches the helper as null.
            if (!NetworkHelper.IsIPAddressValid(value as string, this.AddressFamily, this.Required))
            {
                return new ValidationResult(false, ResourceNames.UI_settingsForm_InvalidIP);
            }

            return ValidationResult.ValidResult;
        }
    }
}
