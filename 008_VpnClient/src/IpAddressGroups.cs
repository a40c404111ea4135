/*
 * Holds four DNS server lists, stored and named for both IPv4 and IPv6, and picks which list to
 * use for each family. The getters hand out the live lists, so callers fill them in place.
 */
using System.Collections.Generic;
using System.Net;
using Calmedor.Common;

internal class IpAddressGroups
{
	private readonly List<IPAddress> _storedIpv4DnsServers = new List<IPAddress>();
	private readonly List<IPAddress> _namedIpv4DnsServers = new List<IPAddress>();
	private readonly List<IPAddress> _storedIpv6DnsServers = new List<IPAddress>();
	private readonly List<IPAddress> _namedIpv6DnsServers = new List<IPAddress>();

	public List<IPAddress> GetNamedIpv4DnsServers()
	{
		return _namedIpv4DnsServers;
	}

	public List<IPAddress> GetNamedIpv6DnsServers()
	{
		return _namedIpv6DnsServers;
	}

	public List<IPAddress> GetStoredIpv4DnsServers()
	{
		return _storedIpv4DnsServers;
	}

	public List<IPAddress> GetStoredIpv6DnsServers()
	{
		return _storedIpv6DnsServers;
	}

	/// <summary>
	/// True only when no stored IPv4 server exists and at least one named one does, so two empty
	/// lists give false.
	/// </summary>
	public bool HasOnlyNamedIpv4DnsServers()
	{
		if (GetStoredIpv4DnsServers().Count != 0)
			return false;
		return GetNamedIpv4DnsServers().Count > 0;
	}

	public bool HasOnlyNamedIpv6DnsServers()
	{
		if (GetStoredIpv6DnsServers().Count != 0)
			return false;
		return GetNamedIpv6DnsServers().Count > 0;
	}

	/// <summary>
	/// Falls back to the stored list whenever it has entries or both lists are empty: stored empty
	/// with one named address gives named, and one stored address gives stored whatever named
	/// holds.
	/// </summary>
	public List<IPAddress> GetPreferredIpv4DnsServers()
	{
		if (!HasOnlyNamedIpv4DnsServers())
			return GetStoredIpv4DnsServers();
		return GetNamedIpv4DnsServers();
	}

	public List<IPAddress> GetPreferredIpv6DnsServers()
	{
		if (!HasOnlyNamedIpv6DnsServers())
			return GetStoredIpv6DnsServers();
		return GetNamedIpv6DnsServers();
	}

	/// <summary>
	/// For each family, shows the HasOnlyNamed flag followed by the preferred list joined by
	/// StringJoin.
	/// </summary>
	public override string ToString()
	{
		return string.Format("IPv4: '{0}' / '{1}' | IPv6: '{2}' / '{3}'",
			HasOnlyNamedIpv4DnsServers(), GetPreferredIpv4DnsServers().StringJoin(),
			HasOnlyNamedIpv6DnsServers(), GetPreferredIpv6DnsServers().StringJoin());
	}
}
