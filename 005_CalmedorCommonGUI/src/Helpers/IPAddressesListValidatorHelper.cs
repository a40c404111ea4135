using System;
using System.Linq;
using System.Net;

namespace Calmedor.Common.GUI.Helpers
{
    public abstract class IPAddressesListValidatorHelper
    {
        public static bool Validate(object value)
        {
            var s = value as string;
            if (String.IsNullOrWhiteSpace(s))
                return true;

            // Only Environment.NewLine separates entries, so a lone "\n" on Windows keeps two
            // entries on one line.
            var addresses = s.Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < addresses.Length; i++)
            {
                var trimmedSubnet = addresses[i].Trim();
                if (String.IsNullOrWhiteSpace(trimmedSubnet))
                    continue;

                // The range check comes before the "/" check, so "a-b/24" is treated as a range.
                if (trimmedSubnet.Contains('-'))
                {
                    var ips = trimmedSubnet.Split(new[] {'-'}, StringSplitOptions.RemoveEmptyEntries);
                    if (ips.Length != 2)
                        return false;

                    // Only the format of each end is checked. The order of the two ends is not.
                    if (ips.Any(part => !IPAddress.TryParse(part.Trim(), out var rangeIp)))
                        return false;

                    continue;
                }

                if (trimmedSubnet.Contains("/"))
                {
                    // The whole trimmed line must parse as a network for it to pass.
                    if (!IPNetwork.TryParse(trimmedSubnet, out var net))
                        return false;

                    continue;
                }

                if (!IPAddress.TryParse(trimmedSubnet, out var ip))
                    return false;
            }

            return true;
        }
    }
}
