/*
 * Turns "address/length" strings into network objects, skipping any entry that has no slash.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace IpNetworks
{
    internal static class IpNetworkExtensions
    {
        public static IEnumerable<IPNetwork> ToIpNetworks(this IEnumerable<string> collection)
        {
            // Lazy: entries that don't split into exactly two parts are dropped, but a non-numeric
            // or over-255 length throws when the result is enumerated.
            return from x in collection.Where((string t) => t.Contains("/")).Select((string t) => t.Trim()).Select((string t) => t.Split(new char[1]
            {
                '/'
            }, System.StringSplitOptions.RemoveEmptyEntries))
                   .Where(x => x.Length == 2)
                   select IPNetwork.Parse(x[0], byte.Parse(x[1]));
        }
    }
}
