/*
 * Switches the VPN firewall between its protection levels: block everything, a pre-connect state
 * that opens only DNS servers and the remote endpoint, a connected state with split-tunnel binding
 * rules, and a UDP port diversion. Most paths start with EnsureInstance and AddDefaultRule(1) or
 * DisposeWorkers before adding rules, and they finish by recording a level through
 * SetProtectionLevel. Exceptions inside each method's try go to HandleConnectionError and are not
 * rethrown. The methods share CurrentMode, DnsGuard, dnsLeakProtection, the two UDP client fields
 * and adapterHandle.
 */
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using NetworkAdapters;
using DnsProtection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using PortForwardType = System.UInt16;
using System.Security.Principal;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Net.Sockets;


namespace Calmedor.VpnLib
{
	public partial class HideFirewall
	{
		/// <summary>
		/// Applies the default rule, drops the workers, opens only loopback, DHCP and the
		/// whitelists again, and then records BlockAll. The sub-logger is disposed in finally
		/// whether or not a step throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void BlockEverything()
		{
			IDisposableLogger subLogger = ((Logger)logger).GetSubLogger((string)GetResourceString(13386));

			subLogger.Debug(string.Format((string)GetResourceString(13420), CurrentMode));

			try
			{
				EnsureInstance();

				AddDefaultRule(1);

				DisposeWorkers();

				AllowLoopbackDhcpAndWhiteLists();

				SetProtectionLevel(VpnState.ProtectionLevel.BlockAll);
			}
			catch (Exception ex)
			{
				HandleConnectionError(ex, (string)GetResourceString(13444));
			}
			finally
			{
				subLogger.Dispose();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void PrepareSafeConnect(Func<AdapterBinding> externAdapterFactory, NetworkAdapter vpnAdapter, bool blockEverythingOnFailure)
		{
			// This check is outside the try, so a null factory reaches the caller instead of
			// HandleConnectionError.
			if (externAdapterFactory == null) throw new ArgumentNullException((string)GetResourceString(13492));

			IDisposableLogger subLogger = ((Logger)logger).GetSubLogger((string)GetResourceString(13536));
			try
			{
				EnsureInstance();

				AddDefaultRule(1);

				DisposeWorkers();

				if (vpnAdapter != null)
				{
					vpnAdapter.Refresh();

					// The port filter is bound to the VPN interface index. With no VPN adapter,
					// this filter is skipped and the DNS protection gets a null adapter GUID.
					SetPortFilter((int)vpnAdapter.GetInterfaceIndex(), vpnAdapter.HasIPv6());
				}

				// A null DnsGuard gives empty arrays, so the loop below adds no DNS rules.
				string[] dnsIPv4 = DnsGuard?.IPv4 ?? new string[0];
				string[] dnsIPv6 = DnsGuard?.IPv6 ?? new string[0];

				((DnsLeakProtection)dnsLeakProtection).Protect(() => false, DnsGuard, false, vpnAdapter?.AdapterGuid());

				foreach (string address in Enumerable.Concat(dnsIPv4, dnsIPv6))
				{
					subLogger.Debug(string.Concat((string)GetResourceString(13576), address));

					// A malformed entry makes IPAddress.Parse throw, which lands in the catch
					// below and skips every later rule.
					AddRule_AllowDns(IPAddress.Parse(address), null);
				}

				// The factory runs only after the DNS rules are in place.
				var localAdapter = externAdapterFactory();
				if (localAdapter == null)
				{
					subLogger.Debug((string)GetResourceString(13620));

					((DnsLeakProtection)dnsLeakProtection).Unprotect();

					// When no local adapter is found, the DNS protection is undone before the
					// optional block-all. The level stays whatever it was before this call.
					if (blockEverythingOnFailure)
						BlockEverything();

					return;
				}

				AddAddressFilterRule(localAdapter.RemoteAddress, null);

				AllowLoopbackDhcpAndWhiteLists();

				ExcludeSplitTunnelIPRanges(localAdapter);

				SetProtectionLevel(VpnState.ProtectionLevel.SafeConnect);
			}
			catch (Exception ex)
			{
				HandleConnectionError(ex, (string)GetResourceString(13668));
				// Failures inside BlockEverything are caught there, so this fallback does not
				// throw again.
				if (blockEverythingOnFailure)
					BlockEverything();
			}
			finally
			{
				subLogger.Dispose();
			}

		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void ApplySplitTunnelRules(NetworkAdapter vpnAdapter, AdapterBinding localAdapter)
		{
			if (vpnAdapter == null)
				throw new ArgumentNullException((string)GetResourceString(13072));

			if (localAdapter == null)
				throw new ArgumentNullException((string)GetResourceString(13722));

			// Split-tunnel ranges are excluded before the settings are read, so they are applied
			// even when the mode is None.
			ExcludeSplitTunnelIPRanges(localAdapter);

			FirewallParams firewallParams = (FirewallParams)GetFirewallParams(((Settings.Configuration)configuration).GetSettings());

			if (firewallParams.Mode == SplitTunnelMode.None)
				return;

			try
			{
				DeleteAllBindingRules();

				// Any mode other than 0 ends the work here, and the binding rules deleted just
				// above stay deleted.
				if ((int)CurrentMode != 0)
				{
					((Logger)logger).Debug(string.Format((string)GetResourceString(13766), CurrentMode));
					return;
				}

				EnsureInstance();

				List<string> apps;

				// Exclusive mode uses the blacklist. Every other mode that reaches here
				// (Inclusive) uses the whitelist.
				if (firewallParams.Mode == SplitTunnelMode.Exclusive)
					apps = firewallParams.BlacklistedApps;
				else
					apps = firewallParams.WhitelistedApps;

				((Logger)logger).Info(string.Format((string)GetResourceString(13848), firewallParams.Mode) + (apps.Any() ? Environment.NewLine + string.Join(Environment.NewLine, apps) : (string)GetResourceString(13924)));

				RefreshAdapter(vpnAdapter);
				RefreshAdapter(localAdapter);

				bool hasIPv6 = vpnAdapter.HasIPv6();

				ICollection<UnicastIPAddressInformation> addresses = localAdapter.UnicastAddresses();

				UnicastIPAddressInformation ipv4Address = addresses.FirstOrDefault(IP => IP.Address.AddressFamily == AddressFamily.InterNetwork);

				((Logger)logger).Debug((string)GetResourceString(13938) + (ipv4Address == null ? (string)GetResourceString(13982) : ipv4Address.Address.ToString()));

				// An IPv6 address is looked up only when the VPN adapter reports IPv6.
				UnicastIPAddressInformation ipv6Address = hasIPv6 ? addresses.FirstOrDefault(IP => IP.Address.AddressFamily == AddressFamily.InterNetworkV6) : null;

				((Logger)logger).Debug((string)GetResourceString(13994) + (ipv6Address == null ? (string)GetResourceString(13982) : ipv6Address.Address.ToString()));

				if (firewallParams.Mode == SplitTunnelMode.Inclusive)
				{
					// Only Inclusive mode adds the default process paths to the user's list.
					apps = apps.Concat(GetDefaultProcessPaths()).ToList();
				}

				apps = apps.Select(app => AddressFilters.Instance.TruncatePath(app)).ToList();

				SplitTunnelMode mode = firewallParams.Mode;

				// Rules are bound to the local adapter's first address of each family. A family
				// with no address gets no rule.
				if (mode == SplitTunnelMode.Exclusive)
				{
					if (ipv4Address != null)
						AddPassthroughBindingRules(ipv4Address.Address, apps); // For IPv4

					if (ipv6Address != null)
						AddPassthroughBindingRules(ipv6Address.Address, apps); // For IPv6
				}
				else if (mode == SplitTunnelMode.Inclusive)
				{
					if (ipv4Address != null)
						AddBlockingBindingRules(ipv4Address.Address, apps); // For IPv4

					if (ipv6Address != null)
						AddBlockingBindingRules(ipv6Address.Address, apps); // For IPv6
				}

				// This also fires when the VPN has IPv6 but the local adapter has no IPv6 address.
				// For example, with hasIPv6 false, ipv6Address is null and the first message is
				// logged. Port block rules are then added on both interfaces.
				if (!hasIPv6 || ipv6Address == null)
				{
					((Logger)logger).Debug(!hasIPv6 ? (string)GetResourceString(14132) : (string)GetResourceString(14038));

					AddPortBlockRule((int)vpnAdapter.GetInterfaceIndex());
					AddPortBlockRule((int)localAdapter.GetInterfaceIndex());
				}

				// Connected is recorded only if every step above succeeded. After an exception
				// nothing is blocked here, and only HandleConnectionError runs.
				SetProtectionLevel(VpnState.ProtectionLevel.Connected);

				((Logger)logger).Debug((string)GetResourceString(14218));
			}
			catch (Exception ex)
			{
				HandleConnectionError(ex, (string)GetResourceString(14290));
			}

			return;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Diversion(IPAddress remote, PortForwardType ikeSaRemotePort, PortForwardType ipSecSaRemotePort)
		{
			if (remote == null)
				throw new ArgumentNullException((string)GetResourceString(9588));

			IDisposableLogger subLogger = ((Logger)logger).GetSubLogger((string)GetResourceString(14368));
			try
			{
				EnsureInstance();

				// If either port is zero, both are replaced. For example, (500, 0) becomes 80 and
				// 443, so the nonzero 500 is discarded.
				if (ikeSaRemotePort == 0 || ipSecSaRemotePort == 0)
				{
					ikeSaRemotePort = 80;
					ipSecSaRemotePort = 443;
				}

				// Each new UDP client reports a port through out, and both clients stay in fields
				// after this call.
				ikeSaClient = CreateUdpClient(out PortForwardType outBoundIkeSaTunnelRouteRemotePort);
				ipSecSaClient = CreateUdpClient(out PortForwardType outBoundIpSecSaTunnelRouteRemotePort);

				subLogger.Debug(string.Format((string)GetResourceString(14390), new object[] { outBoundIkeSaTunnelRouteRemotePort, outBoundIpSecSaTunnelRouteRemotePort, ikeSaRemotePort, ipSecSaRemotePort }));

				var handle = new AdapterHandle();

				// The ports created by the two clients fill the remote range, and the two given
				// ports fill the local range.
				SetRemotePortMin(handle, outBoundIkeSaTunnelRouteRemotePort);
				SetRemotePortMax(handle, outBoundIpSecSaTunnelRouteRemotePort);
				SetLocalPortMin(handle, ikeSaRemotePort);
				SetLocalPortMax(handle, ipSecSaRemotePort);

				// The handle is stored before AddAddressRules, so it stays set even if that call
				// throws.
				adapterHandle = handle;

				AddAddressRules((AdapterHandle)adapterHandle, remote.GetAddressBytes());
			}
			catch (Exception ex)
			{
				HandleConnectionError(ex, (string)GetResourceString(14536));
			}
			finally
			{
				subLogger.Dispose();
			}
		}
	}
}
