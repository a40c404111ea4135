/*
 * Lazily expands each input string into IP networks: each string is split on commas, semicolons
 * and line breaks, empty pieces are dropped, and the rest are trimmed and parsed one at a time, so
 * parse errors surface only during enumeration.
 */
using System;
using System.Linq;
using System.Net;
using Resources;

namespace IpNetworkParsing
{
    internal static class IpNetworkExtensions
    {
        public static System.Collections.Generic.IEnumerable<IPNetwork> ToIpNetworks(this System.Collections.Generic.IEnumerable<string> source)
        {
            foreach (var entry in source)
                foreach (var item in entry.Split(new[] {',', ';', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()))
                {
                    if (item.Contains(ResourceStrings.StringResolver.GetString(4 << 14 & 0x77FF5 | 0x72c31 | 16)))
                    {
                        var parts = item.Split('/');
                        var prefixLength = byte.Parse(parts[1]);
                        yield return IPNetwork.Parse(parts[0], prefixLength);
                    } else
                    {
                        yield return IPNetwork.Parse(item);
                    }
                }
        }
    }
}
