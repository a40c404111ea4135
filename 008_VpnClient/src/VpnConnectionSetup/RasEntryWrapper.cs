using System;
using System.Linq;
using System.Net;
using DotRas;
using Calmedor.Common;
using Calmedor.ComLib;

using Calmedor.VpnLib.Vpn.Ras;

namespace VpnConnectionSetup
{
	/// <summary>
	/// Wraps one DotRas phone-book entry; every setter mutates that entry in place, and only
	/// ApplyDeviceSettings calls Update to persist it.
	/// </summary>
	internal class RasEntryWrapper
	{
		private readonly RasEntry entry;
		internal RasEntryWrapper(RasEntry c)
		{
			this.entry = c;
		}
		/// <summary>
		/// Builds a new VPN entry from the protocol and hands the same instance back through n, so
		/// caller and wrapper share one object.
		/// </summary>
		internal RasEntryWrapper(string c, string d, VpnProtocol e, out RasEntry n)
		{
			this.entry = RasEntry.CreateVpnEntry(c, d, RasEntryWrapper.ToRasStrategy(e), RasEntryWrapper.ToRasDevice(e));
			n = this.entry;
		}
		internal IPAddress[] GetDnsAddresses()
		{
			// Null and IPAddress.Any both count as unset; an unset primary with a set alternate
			// yields a one-element array holding the alternate.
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
			// Same rule as the IPv4 case, using IPv6Any as the unset value.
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
			return RasEntryWrapper.ToVpnProtocol(this.entry.VpnStrategy);
		}
		internal RasEntry GetEntry()
		{
			return this.entry;
		}
		public void SetPhoneNumber(string c)
		{
			this.entry.PhoneNumber = c;
		}
		public void SetRemoteDefaultGateway(bool c)
		{
			this.entry.Options.RemoteDefaultGateway = c;
		}
		public void SetDnsAddresses(IPAddress[] c, IPAddress[] d)
		{
			// A null, empty or null-containing array clears both slots; only the first two
			// addresses are kept, e.g. three servers store c[0] and c[1].
			if (!c.IsEmptyOrWithNulls<IPAddress>())
			{
				this.entry.DnsAddress = c[0];
				this.entry.DnsAddressAlt = ((c.Length >= 2) ? c[1] : null);
			}
			else
			{
				this.entry.DnsAddress = null;
				this.entry.DnsAddressAlt = null;
			}
			if (!d.IsEmptyOrWithNulls<IPAddress>())
			{
				this.entry.IPv6DnsAddress = d[0];
				this.entry.IPv6DnsAddressAlt = ((d.Length >= 2) ? d[1] : null);
			}
			else
			{
				this.entry.IPv6DnsAddress = null;
				this.entry.IPv6DnsAddressAlt = null;
			}
			// Registration is forced on regardless of whether any DNS servers were given.
			this.entry.Options.RegisterIPWithDns = true;
			this.entry.Options.UseDnsSuffixForRegistration = false;
		}
		private void ApplyAuthentication(Sessions.SessionState c)
		{
			RasPreSharedKey rasPreSharedKey;
			this.entry.Options.RequireChap = c.IsVisible();
			this.entry.Options.RequireMSEncryptedPassword = c.IsEnabled();
			this.entry.Options.RequireMSChap = c.IsPending();
			this.entry.Options.RequireMSChap2 = c.IsActive();
			// None returns before UsePreSharedKey is set, so no key is written, while the four
			// require flags above are still applied.
			switch (c.Handler())
			{
			case AuthenticationMode.None:
				return;
			case AuthenticationMode.Server:
				rasPreSharedKey = RasPreSharedKey.Server;
				break;
			case AuthenticationMode.DemandDial:
				rasPreSharedKey = RasPreSharedKey.Ddm;
				break;
			default:
				rasPreSharedKey = RasPreSharedKey.Client;
				break;
			}
			this.entry.Options.UsePreSharedKey = true;
			// Must come after UsePreSharedKey is set so the key matches the selected key type.
			this.entry.UpdateCredentials(rasPreSharedKey, c.Label());
		}
		internal void ApplyDialSettings(Networking.ConnectionSettings c)
		{
			this.entry.Options.ReconnectIfDropped = false;
			// Redial count is taken from RedialCount and redial pause from RedialPause.
			this.entry.RedialCount = c.RedialCount();
			this.entry.RedialPause = c.RedialPause();
			this.entry.VpnStrategy = RasEntryWrapper.ToRasStrategy(c.Protocol());
			// Order matters: ApplyDeviceSettings runs last because its Update call saves
			// everything set before it.
			this.EnableSecureDefaults();
			this.ApplyAuthentication(c.Session());
			this.ApplyDeviceSettings();
		}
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
			// Only a missing or unnamed device is replaced; an existing named device is kept.
			if (string.IsNullOrEmpty(a))
			{
				// Uses the strategy just assigned, so the device follows the current protocol.
				this.entry.Device = RasEntryWrapper.ToRasDevice(this.GetVpnProtocol());
			}
			this.entry.FramingProtocol = RasFramingProtocol.Ppp;
			this.entry.Update();
		}
		internal static RasVpnStrategy ToRasStrategy(VpnProtocol c)
		{
			return RasHelper.GetVpnStrategy(c);
		}
		internal static RasDevice ToRasDevice(VpnProtocol c)
		{
			return RasHelper.GetDevice(c);
		}
		internal static VpnProtocol ToVpnProtocol(RasVpnStrategy c)
		{
			return RasHelper.GetVpnProtocol(c);
		}
	}
}
