/*
 * Wraps a DotRas RasEntry so VPN phonebook entries can be read and set up in terms of VpnProtocol
 * instead of RAS strategies and devices. The wrapper either adopts an existing entry or creates
 * one, then changes that one shared object in place. ApplyDialSettings is the main path: it sets
 * redial and strategy, then options, authentication and device, and ends with Update to write the
 * entry.
 */
using System;
using System.Linq;
using System.Net;
using DotRas;
using Calmedor.Common;
using Calmedor.ComLib;

using Calmedor.VpnLib.Vpn.Ras;

namespace VpnConnectionSetup
{
	internal class RasEntryWrapper
	{
		/// <summary>
		/// Every setter writes straight into this object, so a caller holding the same RasEntry
		/// sees each change at once.
		/// </summary>
		private readonly RasEntry entry;
		internal RasEntryWrapper(RasEntry entry)
		{
			this.entry = entry;
		}
		/// <summary>
		/// Builds a new VPN entry from the protocol and hands the same instance back through entry, so
		/// caller and wrapper share one object.
		/// </summary>
		internal RasEntryWrapper(string name, string phoneNumber, VpnProtocol protocol, out RasEntry entry)
		{
			this.entry = RasEntry.CreateVpnEntry(name, phoneNumber, RasEntryWrapper.ToRasStrategy(protocol), RasEntryWrapper.ToRasDevice(protocol));
			entry = this.entry;
		}
		internal IPAddress[] GetDnsAddresses()
		{
			if (this.entry.DnsAddress == null || this.entry.DnsAddress.Equals(IPAddress.Any))
			{
				if (this.entry.DnsAddressAlt == null || this.entry.DnsAddressAlt.Equals(IPAddress.Any))
				{
					return new IPAddress[0];
				}
				return new IPAddress[]
				{
					this.entry.DnsAddressAlt
				};
			}
			else
			{
				if (this.entry.DnsAddress != null && !this.entry.DnsAddress.Equals(IPAddress.Any) && (this.entry.DnsAddressAlt == null || this.entry.DnsAddressAlt.Equals(IPAddress.Any)))
				{
					return new IPAddress[]
					{
						this.entry.DnsAddress
					};
				}
				return new IPAddress[]
				{
					this.entry.DnsAddress,
					this.entry.DnsAddressAlt
				};
			}
		}
		internal IPAddress[] GetIPv6DnsAddresses()
		{
			// Same rules as GetDnsAddresses, with IPAddress.IPv6Any (::) as the unset marker.
			if (this.entry.IPv6DnsAddress == null || this.entry.IPv6DnsAddress.Equals(IPAddress.IPv6Any))
			{
				if (this.entry.IPv6DnsAddressAlt == null || this.entry.IPv6DnsAddressAlt.Equals(IPAddress.IPv6Any))
				{
					return new IPAddress[0];
				}
				return new IPAddress[]
				{
					this.entry.IPv6DnsAddressAlt
				};
			}
			else
			{
				if (this.entry.IPv6DnsAddress != null && !this.entry.IPv6DnsAddress.Equals(IPAddress.IPv6Any) && (this.entry.IPv6DnsAddressAlt == null || this.entry.IPv6DnsAddressAlt.Equals(IPAddress.IPv6Any)))
				{
					return new IPAddress[]
					{
						this.entry.IPv6DnsAddress
					};
				}
				return new IPAddress[]
				{
					this.entry.IPv6DnsAddress,
					this.entry.IPv6DnsAddressAlt
				};
			}
		}
		public string GetEntryName()
		{
			return this.entry.Name;
		}
		internal VpnProtocol GetVpnProtocol()
		{
			// Derived from VpnStrategy on each call, so it follows any strategy change made by
			// ApplyDialSettings.
			return RasEntryWrapper.ToVpnProtocol(this.entry.VpnStrategy);
		}
		internal RasEntry GetEntry()
		{
			return this.entry;
		}
		public void SetPhoneNumber(string phoneNumber)
		{
			this.entry.PhoneNumber = phoneNumber;
		}
		public void SetRemoteDefaultGateway(bool enabled)
		{
			this.entry.Options.RemoteDefaultGateway = enabled;
		}
		public void SetDnsAddresses(IPAddress[] ipv4Addresses, IPAddress[] ipv6Addresses)
		{
			// A null, empty or null-containing array clears both slots; only the first two
			// addresses are kept, e.g. three servers store ipv4Addresses[0] and ipv4Addresses[1].
			if (!ipv4Addresses.IsEmptyOrWithNulls<IPAddress>())
			{
				this.entry.DnsAddress = ipv4Addresses[0];
				this.entry.DnsAddressAlt = ((ipv4Addresses.Length >= 2) ? ipv4Addresses[1] : null);
			}
			else
			{
				this.entry.DnsAddress = null;
				this.entry.DnsAddressAlt = null;
			}
			// The IPv6 slots are decided on their own, so an empty IPv6 array clears them even
			// when IPv4 servers were stored.
			if (!ipv6Addresses.IsEmptyOrWithNulls<IPAddress>())
			{
				this.entry.IPv6DnsAddress = ipv6Addresses[0];
				this.entry.IPv6DnsAddressAlt = ((ipv6Addresses.Length >= 2) ? ipv6Addresses[1] : null);
			}
			else
			{
				this.entry.IPv6DnsAddress = null;
				this.entry.IPv6DnsAddressAlt = null;
			}
			// Both registration options are set on every call, whatever addresses were passed.
			this.entry.Options.RegisterIPWithDns = true;
			this.entry.Options.UseDnsSuffixForRegistration = false;
		}
		private void ApplyAuthentication(Sessions.SessionState authentication)
		{
			RasPreSharedKey rasPreSharedKey;
			// The four requirement flags are copied from the session before the mode is checked,
			// so they change even when no pre-shared key is applied.
			this.entry.Options.RequireChap = authentication.IsVisible();
			this.entry.Options.RequireMSEncryptedPassword = authentication.IsEnabled();
			this.entry.Options.RequireMSChap = authentication.IsPending();
			this.entry.Options.RequireMSChap2 = authentication.IsActive();
			switch (authentication.Handler())
			{
			// None returns before UsePreSharedKey and the credentials are touched, leaving
			// whatever the entry already had.
			case AuthenticationMode.None:
				return;
			case AuthenticationMode.Server:
				rasPreSharedKey = RasPreSharedKey.Server;
				break;
			case AuthenticationMode.DemandDial:
				rasPreSharedKey = RasPreSharedKey.Ddm;
				break;
			// Any mode other than None, Server and DemandDial is treated as a client key.
			default:
				rasPreSharedKey = RasPreSharedKey.Client;
				break;
			}
			this.entry.Options.UsePreSharedKey = true;
			this.entry.UpdateCredentials(rasPreSharedKey, authentication.Label());
		}
		internal void ApplyDialSettings(Networking.ConnectionSettings settings)
		{
			this.entry.Options.ReconnectIfDropped = false;
			// Redial count is taken from RedialCount and redial pause from RedialPause.
			this.entry.RedialCount = settings.RedialCount();
			this.entry.RedialPause = settings.RedialPause();
			// The strategy must be set before ApplyDeviceSettings, which derives a missing device
			// from it through GetVpnProtocol.
			this.entry.VpnStrategy = RasEntryWrapper.ToRasStrategy(settings.Protocol());
			this.EnableSecureDefaults();
			this.ApplyAuthentication(settings.Session());
			this.ApplyDeviceSettings();
		}
		/// <summary>
		/// Only the in-memory entry changes here; nothing is written until Update runs, as at the
		/// end of ApplyDeviceSettings.
		/// </summary>
		public void EnableSecureDefaults()
		{
			this.entry.Options.SecureClientForMSNet = true;
			this.entry.Options.SecureFileAndPrint = true;
			this.entry.NetworkProtocols.IPv6 = true;
		}
		public void ApplyDeviceSettings()
		{
			this.entry.EntryType = RasEntryType.Vpn;
			RasDevice device = this.entry.Device;
			string a;
			if (device == null)
			{
				a = null;
			}
			else
			{
				a = device.Name;
			}
			// A device with a non-empty name is kept; only a missing or unnamed device is replaced
			// by the one mapped from the current strategy.
			if (string.IsNullOrEmpty(a))
			{
				this.entry.Device = RasEntryWrapper.ToRasDevice(this.GetVpnProtocol());
			}
			this.entry.FramingProtocol = RasFramingProtocol.Ppp;
			// Update writes the entry to the phonebook, including every option set earlier through
			// this wrapper.
			this.entry.Update();
		}
		internal static RasVpnStrategy ToRasStrategy(VpnProtocol protocol)
		{
			// Mapping between VpnProtocol, RAS strategies and devices lives in RasHelper; these
			// three methods only forward to it.
			return RasHelper.GetVpnStrategy(protocol);
		}
		internal static RasDevice ToRasDevice(VpnProtocol protocol)
		{
			return RasHelper.GetDevice(protocol);
		}
		internal static VpnProtocol ToVpnProtocol(RasVpnStrategy strategy)
		{
			return RasHelper.GetVpnProtocol(strategy);
		}
	}
}
