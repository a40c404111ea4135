/*
 * Keeps four address lists in two pairs and, for each pair, picks which list is active: the first
 * list unless it is empty and the second has entries. The accessors return the field lists
 * themselves, so callers fill a group by adding to what they return.
 */
using System.Collections.Generic;
using System.Net;
using Calmedor.Common;

namespace Networking.AddressLists
{
	internal class IpAddressGroups
	{
		private readonly List<IPAddress> primaryAddresses;

		private readonly List<IPAddress> secondaryAddresses;

		private readonly List<IPAddress> tertiaryAddresses;

		private readonly List<IPAddress> fallbackAddresses;

		public IpAddressGroups()
		{
			primaryAddresses = new List<IPAddress>();
			secondaryAddresses = new List<IPAddress>();
			tertiaryAddresses = new List<IPAddress>();
			fallbackAddresses = new List<IPAddress>();
		}

		public List<IPAddress> ActiveIpv4Addresses()
		{
			// If both lists are empty, the empty primary list is returned.
			if (HasSecondaryAddresses())
			{
				return SecondaryAddresses();
			}
			return PrimaryAddresses();
		}

		public List<IPAddress> ActiveIpv6Addresses()
		{
			// Mirrors the other pair: fallback is used only when tertiary is empty and fallback is
			// not.
			if (HasFallbackAddresses())
			{
				return FallbackAddresses();
			}
			return TertiaryAddresses();
		}

		public List<IPAddress> PrimaryAddresses()
		{
			return primaryAddresses;
		}

		public List<IPAddress> SecondaryAddresses()
		{
			return secondaryAddresses;
		}

		public List<IPAddress> TertiaryAddresses()
		{
			return tertiaryAddresses;
		}

		public List<IPAddress> FallbackAddresses()
		{
			return fallbackAddresses;
		}

		public bool HasSecondaryAddresses()
		{
			// A non-empty primary list wins over any secondary entries, e.g. primary 1, secondary
			// 3 gives false.
			if (PrimaryAddresses().Count != 0)
			{
				return false;
			}
			return SecondaryAddresses().Count > 0;
		}

		public bool HasFallbackAddresses()
		{
			if (TertiaryAddresses().Count == 0)
			{
				return FallbackAddresses().Count > 0;
			}
			return false;
		}

		public override string ToString()
		{
			return string.Format("IsHostNames={0}, Hosts=({1}), IsHostNames6={2}, Hosts6=({3})", HasSecondaryAddresses(), CollectionExtensions.StringJoin(ActiveIpv4Addresses()), HasFallbackAddresses(), CollectionExtensions.StringJoin(ActiveIpv6Addresses()));
		}
	}
}
