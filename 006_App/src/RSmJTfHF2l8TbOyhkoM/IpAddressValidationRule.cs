/*
 * Checks text entered in a bound control as an IP address, optionally limited to one address
 * family, and reports failures with a localized message.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using Calmedor.Localization;

namespace RSmJTfHF2l8TbOyhkoM
{
    internal class IpAddressValidationRule : ValidationRule
    {
        /// <summary>
        /// Unspecified is the enum's default, and with it both IPv4 and IPv6 input pass.
        /// </summary>
        private AddressFamily _addressFamily;

        public AddressFamily AddressFamily
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _addressFamily;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _addressFamily = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string text = value as string;
            // Empty or whitespace input, and any value that is not a string, passes, so this rule
            // does not make the field required.
            if (string.IsNullOrWhiteSpace(text))
            {
                return global::System.Windows.Controls.ValidationResult.ValidResult;
            }
            IPAddress ipaddress;
            if (!IPAddress.TryParse(text, out ipaddress))
            {
                return new ValidationResult(false, ResourceNames.UI_settingsForm_InvalidIP.ToString());
            }
            // With the property set to InterNetwork, an address such as ::1 parses but is rejected
            // here, with the same message as unparsable text.
            if (AddressFamily != AddressFamily.Unspecified && ipaddress.AddressFamily != AddressFamily)
            {
                return new ValidationResult(false, ResourceNames.UI_settingsForm_InvalidIP.ToString());
            }
            return global::System.Windows.Controls.ValidationResult.ValidResult;
        }
    }
}
