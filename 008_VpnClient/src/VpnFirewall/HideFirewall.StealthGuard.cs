/*
 * Builds and installs packet-filter and binding rules for the VPN client's app and connectivity
 * limits, and tears the filtering state down. ApplyFirewallRules picks a process list from the
 * settings and shortens each path. It then installs binding rules for the IPv4 and IPv6 loopback
 * addresses and records the resulting protection level. Smaller helpers add NF_RULE entries keyed
 * on ports, addresses or interface ids through the shared firewallClient. The ikeSaClient and
 * ipSecSaClient fields hold worker state: IsWorkerRunning checks both, and DisposeWorkers and
 * StopFiltering release them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Calmedor.Common.Logging;
using Calmedor.VpnLib.NetFilter;
using nfapinet;

namespace Calmedor.VpnLib
{
	public partial class HideFirewall
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool ApplyFirewallRules()
		{
			Calmedor.ComLib.FirewallParams firewallParams;
			bool passthrough;
			List<string> list;
			bool applied;
			List<string> limitedApps;
			firewallParams = (Calmedor.ComLib.FirewallParams)GetFirewallParams(((Settings.Configuration)configuration).GetSettings());
			// LimitConnectivityToVpn takes precedence over LimitAppsToVpn. In that case the two
			// default executables get blocking rules (passthrough false); otherwise the configured apps
			// get passthrough rules (passthrough true).
			if (firewallParams.LimitConnectivityToVpn)
			{
				list = HideFirewall.GetDefaultProcessPaths();
				passthrough = false;
			}
			else
			{
				if (GetLimitAppsToVpn(firewallParams))
				{
					// The settings are read and converted a second time here instead of reusing
					// firewallParams.
					limitedApps = ((Calmedor.ComLib.FirewallParams)GetFirewallParams(((Settings.Configuration)configuration).GetSettings())).LimitToVpnApps;
				}
				else
				{
					limitedApps = new List<string>();
				}
				list = limitedApps;
				passthrough = true;
			}
			// These fields are set before the empty-list check, so they reflect the new settings
			// even when the method returns false.
			this.allowedHosts = list;
			this.connectivityLimited = GetLimitConnectivityToVpn(firewallParams);
			this.appsLimitedToVpn = firewallParams.LimitAppsToVpn;
			// Only the app-list branch can get here with zero entries, since the default branch
			// always yields two paths; an empty list sets protection to None and returns false
			// without touching the filter.
			if (GetListCount(list) == 0)
			{
				SetProtectionLevel(VpnState.ProtectionLevel.None);
				return false;
			}
			try
			{
				this.EnsureInstance();
				WriteLoggerInfo(this.logger, string.Format(StringTable.GetString(14572), passthrough, GetNewLine(), string.Join(Environment.NewLine, list)));
				// Paths are shortened before they become process names in the rules; the log line
				// above shows the untruncated list.
				List<string> paths = list.Select<string, string>(AddressFilters.Instance.TruncateLongPath).ToList();
				if (passthrough)
				{
					// The same rule set is installed once per loopback family, so each listed
					// process gets an IPv4 and an IPv6 rule.
					this.AddPassthroughBindingRules(System.Net.IPAddress.Loopback, paths);
					this.AddPassthroughBindingRules(System.Net.IPAddress.IPv6Loopback, paths);
					SetProtectionLevel(VpnState.ProtectionLevel.AppsLimited);
				}
				else
				{
					this.AddBlockingBindingRules(System.Net.IPAddress.Loopback, paths);
					this.AddBlockingBindingRules(System.Net.IPAddress.IPv6Loopback, paths);
					SetProtectionLevel(VpnState.ProtectionLevel.ConnectivityLimited);
				}
				WriteLoggerDebug(this.logger, GetResourceString(14654));
				applied = true;
			}
			catch (Exception exception)
			{
				LogError(this.logger, GetResourceString(14704), exception);
				applied = false;
			}
			return applied;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static List<string> GetDefaultProcessPaths()
		{
			// Both default executables are looked up next to the running assembly.
			string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			return new List<string>()
			{
				Path.Combine(directoryName, StringTable.GetString(14778)),
				Path.Combine(directoryName, StringTable.GetString(14808))
			};
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StopFiltering()
		{
			// The session is cleared first, then the worker sockets are released before the filter
			// client is stopped and the level reset.
			this.activeSession = null;
			this.DisposeWorkers();
			((FirewallClient)this.firewallClient).Stop(true);
			SetProtectionLevel(VpnState.ProtectionLevel.None);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DeleteAllBindingRules()
		{
			((FirewallClient)this.firewallClient).DeleteBindingRules(true, (string)GetResourceString(14834));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		private bool IsWorkerRunning()
		{
			// True only when both worker clients exist.
			if (this.ipSecSaClient == null)
			{
				return false;
			}
			return this.ikeSaClient != null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AddAddressRules(HideFirewall.AdapterHandle handle, byte[] addressBytes)
		{
			// The inbound rule matches the handle's remote-min port as local and local-min port as
			// remote, mapping both to 500; the outbound rule reverses the roles. The second pair
			// repeats this with the max ports and 4500, the standard IKE and NAT-T ports.
			this.AddPortRule(NF_DIRECTION.NF_D_IN, GetRemotePortMin(handle), GetLocalPortMin(handle), 500, 500, addressBytes, null);
			this.AddPortRule(NF_DIRECTION.NF_D_OUT, 500, 500, GetRemotePortMin(handle), handle.GetLocalPortMin(), addressBytes, null);
			this.AddPortRule(NF_DIRECTION.NF_D_IN, GetRemotePortMax(handle), GetLocalPortMax(handle), 4500, 4500, addressBytes, null);
			this.AddPortRule(NF_DIRECTION.NF_D_OUT, 4500, 4500, GetRemotePortMax(handle), GetLocalPortMax(handle), addressBytes, null);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DisposeWorkers()
		{
			if (this.ikeSaClient != null)
			{
				// Each field is cleared once its wrapped close call returns, so IsWorkerRunning
				// turns false after both are gone.
				Calmedor.Common.Try.Catch(this.CloseUdpClient);
				this.ikeSaClient = null;
			}
			if (this.ipSecSaClient != null)
			{
				RunSafely(new Action(this.ReleaseHandle));
				this.ipSecSaClient = null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private System.Net.Sockets.UdpClient CreateUdpClient(out ushort port)
		{
			// The loop has no upper bound and ends only when a bind succeeds, leaving port at the
			// last port tried; if the first port fails and the second binds, attempt is 2 and gets
			// logged.
			int attempt = 1;
			while (true)
			{
				port = (ushort)GetFreePort();
				try
				{
					System.Net.Sockets.UdpClient udpClient = new System.Net.Sockets.UdpClient((int)port);
					if (attempt > 1)
					{
						WriteLoggerDebug(this.logger, FormatString(StringTable.GetString(14880), attempt));
					}
					return udpClient;
				}
				catch
				{
					attempt++;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AddPortRule(NF_DIRECTION direction, ushort localPort, ushort remotePort, ushort toLocalPort, ushort toRemotePort, byte[] addressBytes, byte[] mask = null)
		{
			if (mask == null)
			{
				// A null mask falls back to the shared defaultPayload array.
				mask = (byte[])this.defaultPayload;
			}
			NetFilter.NF_RULE rule = default(NetFilter.NF_RULE);
			rule.filteringFlag = 0u;
			// 2 is the IPv4 address family, so these port rules match IPv4 traffic only.
			rule.ip_family = 2;
			rule.direction = (byte)direction;
			rule.remoteIpAddress = addressBytes;
			rule.remoteIpAddressMask = mask;
			// Each port field keeps only the upper 16 bits of the converted value; the same
			// conversion is applied to all four ports.
			rule.localPort = (ushort)(ToNetworkOrder(localPort) >> 16);
			rule.remotePort = (ushort)(ToNetworkOrder(remotePort) >> 16);
			rule.toLocalPort = (ushort)(ToNetworkOrder(toLocalPort) >> 16);
			rule.toRemotePort = (ushort)(ToNetworkOrder(toRemotePort) >> 16);
			((FirewallClient)this.firewallClient).AddRule(rule, 0, (string)GetResourceString(14368));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string ShortenPath(object path, int maxLength = 260)
		{
			// Everything before the first case-insensitive match of the marker is dropped; if the
			// rest is still over maxLength, only its last maxLength characters are kept, so a
			// 300-character path without the marker loses its first 40 at the default 260.
			int index = IndexOfString(path, StringTable.GetString(9424), StringComparison.OrdinalIgnoreCase);
			if (index >= 0)
			{
				path = SubstringRange(path, index, GetStringLength(path) - index);
			}
			if (GetStringLength(path) <= maxLength)
			{
				return (string)path;
			}
			return (string)SubstringFrom(path, ((string)path).Length - maxLength);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AddPassthroughBindingRules(IPAddress address, ICollection<string> processNames)
		{
			((Logger)this.logger).Debug(string.Format(StringTable.GetString(14944), address.AddressFamily));
			// Each listed process gets flag 2 with the loopback address as its new local address;
			// afterwards one rule with an empty process name, flag 0 and no address is added.
			NF_BINDING_RULE bindingRule = new NF_BINDING_RULE()
			{
				ip_family = (ushort)address.AddressFamily,
				newLocalIpAddress = address.GetAddressBytes(),
				filteringFlag = (ulong)2
			};
			foreach (string str in processNames)
			{
				bindingRule.processName = str;
				((FirewallClient)this.firewallClient).AddBindingRule(bindingRule, 0, StringTable.GetString(15008));
			}
			bindingRule.filteringFlag = (ulong)0;
			bindingRule.processName = "";
			bindingRule.newLocalIpAddress = null;
			((FirewallClient)this.firewallClient).AddBindingRule(bindingRule, 0, StringTable.GetString(15058));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AddBlockingBindingRules(IPAddress address, ICollection<string> processNames)
		{
			((Logger)this.logger).Debug(string.Format(StringTable.GetString(15102), address.AddressFamily));
			// This inverts the passthrough layout: listed processes get flag 0 with no address,
			// and the final empty-name rule carries flag 2 and the loopback address.
			NF_BINDING_RULE bindingRule = new NF_BINDING_RULE()
			{
				ip_family = (ushort)address.AddressFamily,
				filteringFlag = (ulong)0
			};
			foreach (string str in processNames)
			{
				bindingRule.processName = str;
				((FirewallClient)this.firewallClient).AddBindingRule(bindingRule, 0, StringTable.GetString(15166));
			}
			bindingRule.filteringFlag = (ulong)2;
			bindingRule.processName = "";
			bindingRule.newLocalIpAddress = address.GetAddressBytes();
			((FirewallClient)this.firewallClient).AddBindingRule(bindingRule, 0, StringTable.GetString(15214));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AddDefaultRule(int position = 0)
		{
			// Only filteringFlag is set, so the rule has no address, port or family constraint.
			NetFilter.NF_RULE rule = default(NetFilter.NF_RULE);
			rule.filteringFlag = 1u;
			((FirewallClient)this.firewallClient).AddRule(rule, position, (string)GetResourceString(15260));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AddPortBlockRule(int port)
		{
			WriteLoggerDebug(this.logger, string.Format(StringTable.GetString(15278), port));
			NetFilter.NF_RULE rule = default(NetFilter.NF_RULE);
			rule.filteringFlag = 1u;
			// 23 is the Windows IPv6 family; the port value goes into interfaceId, not a port
			// field.
			rule.ip_family = 23;
			rule.interfaceId = port;
			AddFirewallRule(this.firewallClient, rule, 1, GetResourceString(15350));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetPortFilter(int port, bool b)
		{
			WriteLoggerDebug(this.logger, FormatWithTwoArgs(GetResourceString(15388), port, b));
			// The same rule value is reused, so the optional second rule differs only in
			// ip_family.
			NetFilter.NF_RULE rule = default(NetFilter.NF_RULE);
			rule.filteringFlag = 0u;
			rule.ip_family = 2;
			rule.interfaceId = port;
			AddFirewallRule(this.firewallClient, rule, 1, GetResourceString(15484));
			// The ip_family=2 rule is always added. When b is true, a second rule for the same port
			// with ip_family=23 follows it.
			if (b)
			{
				rule.ip_family = 23;
				((FirewallClient)this.firewallClient).AddRule(rule, 1, (string)GetResourceString(15516));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AddAddressFilterRule(IPAddress address, byte[] mask = null)
		{
			// As in AddPortRule, a null mask falls back to defaultPayload.
			if (mask == null)
			{
				mask = (byte[])this.defaultPayload;
			}
			NetFilter.NF_RULE rule = default(NetFilter.NF_RULE);
			rule.filteringFlag = 0u;
			// ip_family carries the address family here, not a protocol code.
			rule.ip_family = (ushort)address.AddressFamily;
			rule.remoteIpAddress = (byte[])GetAddressBytes(address);
			rule.remoteIpAddressMask = mask;
			((FirewallClient)this.firewallClient).AddRule(rule, 1, StringTable.GetString(15552));
		}
	}
}
