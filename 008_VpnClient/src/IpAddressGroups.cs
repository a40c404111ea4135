using System.Collections.Generic;
using System.Net;
using Calmedor.Common;

internal class IpAddressGroups
{
	/// <summary>
	/// The lists are readonly and never null, so the Count checks below cannot throw.
	/// </summary>
	private readonly List<IPAddress> _ipv4Addresses = new List<IPAddress>();
	private readonly List<IPAddress> _ipv4Gateways = new List<IPAddress>();
	private readonly List<IPAddress> _ipv6Addresses = new List<IPAddress>();
	private readonly List<IPAddress> _ipv6Gateways = new List<IPAddress>();

	/// <summary>
	/// The getters return the live lists, not copies. A caller that adds or removes items changes
	/// this instance.
	/// </summary>
	public List<IPAddress> GetIpv4Gateways()
	{
		return _ipv4Gateways;
	}

	public List<IPAddress> GetLinkLocalAddresses()
	{
		return _ipv6Gateways;
	}

	public List<IPAddress> GetAllAddresses()
	{
		return _ipv4Addresses;
	}

	public List<IPAddress> GetIpv6Addresses()
	{
		return _ipv6Addresses;
	}

	public bool HasIpv4Connectivity()
	{
		if (GetAllAddresses().Count != 0)
			return false;
		return GetIpv4Gateways().Count > 0;
	}

	public bool HasIpv6Connectivity()
	{
		if (GetIpv6Addresses().Count != 0)
			return false;
		return GetLinkLocalAddresses().Count > 0;
	}

	public List<IPAddress> GetPreferredAddresses()
	{
		if (!HasIpv4Connectivity())
			return GetAllAddresses();
		return GetIpv4Gateways();
	}

	public List<IPAddress> GetPreferredIpv6Addresses()
	{
		if (!HasIpv6Connectivity())
			return GetIpv6Addresses();
		return GetLinkLocalAddresses();
	}

	/// <summary>
	/// Each call re-evaluates the connectivity checks and the preferred lists, so the text reflects
	/// the list contents at the moment of the call.
	/// </summary>
	public override string ToString()
	{
		return string.Format("IPv4: '{0}' / '{1}' | IPv6: '{2}' / '{3}'",
			HasIpv4Connectivity(), GetPreferredAddresses().StringJoin(),
			HasIpv6Connectivity(), GetPreferredIpv6Addresses().StringJoin());
	}
}
