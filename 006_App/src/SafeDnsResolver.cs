/*
 * Turns the configured IPv4 and IPv6 DNS server settings into a SafeDns holding the addresses
 * found, and keeps that result for four hours. Both lookups run in parallel; if either returns
 * null, null is returned and nothing is cached.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Calmedor.ComLib;

internal class SafeDnsResolver
{
    private readonly HostOptions hostOptions;
    private SafeDns cachedSafeDns;
    private DateTime cachedAt;

    public SafeDnsResolver(HostOptions hostOptions)
    {
        this.hostOptions = hostOptions;
    }

    public SafeDns GetSafeDns()
    {
        if (cachedSafeDns != null)
        {
            var currentTime = DateTime.Now;
            var timeDifference = currentTime.Subtract(cachedAt);

            // For example, a result cached at 09:00 is reused at 12:59 (3.98 hours) but refreshed
            // at 13:00.
            if (timeDifference.TotalHours < 4)
            {
                return cachedSafeDns;
            }
        }

        var firstLookup = Task.Run(() => hostOptions.nPQN0WOut2(Configuration.GlobalConfig.Get("DnsServerIPv4")));
        var secondLookup = Task.Run(() => hostOptions.nPQN0WOut2(Configuration.GlobalConfig.Get("DnsServerIPv6")));

        // Blocks until both lookups finish; an exception in either surfaces here as an
        // AggregateException.
        Task.WaitAll(firstLookup, secondLookup);

        if (firstLookup.Result == null)
        {
            return null;
        }

        if (secondLookup.Result == null)
        {
            return null;
        }

        // Null addresses are dropped, so each array holds between zero and two entries.
        var ipv4Addresses = new[] {firstLookup.Result.idu97DCTCC(), secondLookup.Result.idu97DCTCC()}.Where(address => address != null).ToArray();
        var ipv6Addresses = new[] {firstLookup.Result.x0d940sKOw(), secondLookup.Result.x0d940sKOw()}.Where(address => address != null).ToArray();

        cachedAt = DateTime.Now;

        var safeDns = new SafeDns
        {
            IPv4 = ipv4Addresses,
            IPv6 = ipv6Addresses
        };
        cachedSafeDns = safeDns;
        return safeDns;
    }
}
