using Calmedor.Localization;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Windows.Controls;

namespace NetworkValidation
{
    /// <summary>
    /// Validates given IP address when string is converted to an IP address value.
    /// </summary>
    class IpAddressValidationRule : ValidationRule
    {
        private AddressFamily addressFamily;

        /// <summary>
        /// When set to IPv4 or IPv6 tests input string for given address family.
        /// </summary>
        public AddressFamily AddressFamily
        {
            get
            {
                return addressFamily;
            }
            set
            {
                addressFamily = value;
            }
        }

        /// <summary>
        /// Performs parsing of input string value and validates if the string is a valid IP address.
        /// </summary>
        /// <param name="value">Input value to convert.</param>
        /// <param name="cultureInfo">Culture information for parseing.</param>
        /// <returns>Validation result.</returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            IPAddress ipv4;
            string stringValue = value as string;

            // Empty or whitespace input counts as valid, so the field may be left blank;
            // non-string values also land here.
            if (string.IsNullOrWhiteSpace(stringValue))
            {
                return ValidationResult.ValidResult;
            }

            // TryParse accepts both IPv4 and IPv6 text, so the family is checked separately below.
            if (IPAddress.TryParse(stringValue, out ipv4) == false)
            {
                // Both failures share one localized message, so the user is not told which check
                // failed.
                return new ValidationResult(false, ResourceNames.UI_settingsForm_InvalidIP.ToString());
            }

            // Unspecified is the default, allowing either family; setting IPv4 or IPv6 rejects the
            // other with the same message.
            if (addressFamily != AddressFamily.Unspecified && ipv4.AddressFamily != addressFamily)
            {
                return new ValidationResult(false, ResourceNames.UI_settingsForm_InvalidIP.ToString());
            }

            return ValidationResult.ValidResult;
        }
    }
}
