/*
 * A WPF validation rule that accepts blank text, or text that parses as an IP address of the
 * configured family, and otherwise fails with a localized invalid-IP message.
 */
using System.Windows.Controls;
using System.Net.Sockets;
using System.Net;
using Calmedor.Localization;
using System.Globalization;

namespace IpValidation
{
    class IpAddressFamilyRule : ValidationRule
    {
        public AddressFamily AddressFamily { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var ip = value as string;

            if (string.IsNullOrWhiteSpace(ip))
                return ValidationResult.ValidResult;

            IPAddress addr;

            if (IPAddress.TryParse(ip, out addr))
            {
                if (addr.AddressFamily == this.AddressFamily || this.AddressFamily == AddressFamily.Unknown)
                    return ValidationResult.ValidResult;
            }

            return new ValidationResult(false, ResourceNames.UI_settingsForm_InvalidIP.ToString());
        }
	}
}
