/*
 * Wraps framework and library calls behind static methods that take object arguments, cast them to
 * their real types and forward the call: IP network arithmetic, file, path and process helpers,
 * monitor release, logging, exception data and event raising. Nested with them are an exception
 * that carries a stop flag, a packet-filter event handler that only logs its thread start and end,
 * a holder of four port bounds, and a handler that rebuilds the firewall rules when protection
 * settings change. A wrapper given the wrong type throws InvalidCastException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Calmedor.ComLib;
using FirewallStatus;
using nfapinet;
using Calmedor.Common;
using Calmedor.Common.Logging;

namespace Calmedor.VpnLib
{
    public partial class HideFirewall
    {
        internal static object GetExcludedIpRanges(object firewallParams)
        {
            return ((FirewallParams)firewallParams).ExcludeIPRanges;
        }

        internal static object FormatString(object format, object arg0, object arg1, object arg2)
        {
            return string.Format((string)format, arg0, arg1, arg2);
        }

        internal static object GetIPv4Mask(object addressInformation)
        {
            return ((UnicastIPAddressInformation)addressInformation).IPv4Mask;
        }

        internal static object ParseIPNetwork(object address, object netmask)
        {
            return IPNetwork.Parse((IPAddress)address, (IPAddress)netmask);
        }

        /// <summary>
        /// The cast succeeds only for a List of IpForwardRow, not for any other collection of
        /// routes.
        /// </summary>
        internal static int GetRouteCount(object entries)
        {
            return ((List<NetworkRoutes.IpHelperNative.IpForwardRow>)entries).Count;
        }

        internal static uint ToUInt32Value(object address)
        {
            return IpRanges.IpRangeHelper.ToUInt32Address(address);
        }

        internal static object GetNetmask(object network)
        {
            return ((IPNetwork)network).Netmask;
        }

        internal static bool NetworkContains(object network, object other)
        {
            return ((IPNetwork)network).Contains((IPNetwork)other);
        }

        internal static object GetNetwork(object network)
        {
            return ((IPNetwork)network).Network;
        }

        /// <summary>
        /// Writes the lazily loaded backup as JSON into the app data folder; until SetAppDataFolder
        /// has been called there is no path, and nothing is written.
        /// </summary>
        internal static void SaveBackup(object configuration)
        {
            ((Settings.Configuration)configuration).SaveBackup();
        }

        /// <summary>
        /// The IPv4 loopback index; GetIPv6LoopbackInterfaceIndex falls back to this same value.
        /// </summary>
        internal static int GetLoopbackInterfaceIndex()
        {
            return NetworkInterface.LoopbackInterfaceIndex;
        }

        /// <summary>
        /// A machine without IPv6 has no IPv6 loopback (the lookup throws); its IPv4 loopback index is given
        /// then, so the kill switch filters the one loopback instead of failing as a whole.
        /// </summary>
        internal static int GetIPv6LoopbackInterfaceIndex()
        {
            return Try.Catch(() => NetworkInterface.IPv6LoopbackInterfaceIndex, NetworkInterface.LoopbackInterfaceIndex);
        }

        /// <summary>
        /// Monitor.Exit throws SynchronizationLockException unless the calling thread holds the
        /// lock, so each call must pair with an earlier Monitor.Enter on the same thread.
        /// </summary>
        internal static void ExitMonitor(object lockObject)
        {
            Monitor.Exit(lockObject);
        }

        /// <summary>
        /// The second argument must implement NF_EventHandler, for example a ConnectState.
        /// </summary>
        internal static NfStatus StartFirewallClient(object first, object second)
        {
            return FirewallClient.Start((string)first, (NF_EventHandler)second);
        }

        internal static object GetAssemblyLocation(object assembly)
        {
            return ((Assembly)assembly).Location;
        }

        internal static object GetDirectoryName(object path)
        {
            return Path.GetDirectoryName((string)path);
        }

        /// <summary>
        /// Reports the bitness of the operating system, not of the process, so a 32-bit process on
        /// 64-bit Windows gets true.
        /// </summary>
        internal static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        internal static object CombinePaths(object path1, object path2, object path3, object path4)
        {
            // If a later part is a rooted path, Path.Combine drops every part before it.
            return Path.Combine((string)path1, (string)path2, (string)path3, (string)path4);
        }

        internal static void CopyFile(object source, object destination, bool overwrite)
        {
            // With overwrite false, an existing destination makes File.Copy throw IOException.
            File.Copy((string)source, (string)destination, overwrite);
        }

        internal static bool FileExists(object path)
        {
            // File.Exists returns false instead of throwing for a null, empty or invalid path or
            // one the caller may not read.
            return File.Exists((string)path);
        }

        /// <summary>
        /// The result is read back through GetProcessExitCode, GetProcessOutput and
        /// GetProcessException, each of which casts it to ProcessStartOutput.
        /// </summary>
        internal static object StartProcess(object fileName, object arguments, object processLogger)
        {
            return ProcessHelper.Start((string)fileName, (string)arguments, (ILogger)processLogger);
        }

        internal static int GetProcessExitCode(object output)
        {
            return ((ProcessStartOutput)output).ExitCode;
        }

        internal static object GetExceptionData(object exception)
        {
            return ((Exception)exception).Data;
        }

        /// <summary>
        /// IDictionary.Add throws ArgumentException for a key that is already present, so each key
        /// can be added to an exception's Data only once.
        /// </summary>
        internal static void AddDictionaryEntry(object dictionary, object key, object value)
        {
            ((IDictionary)dictionary).Add(key, value);
        }

        internal static void SetStopRequested(object exception, bool value)
        {
            ((ConnectionException)exception).SetStopRequested(value);
        }

        /// <summary>
        /// Both null and "" count as empty, while whitespace does not.
        /// </summary>
        internal static bool IsNullOrEmptyString(object value)
        {
            return string.IsNullOrEmpty((string)value);
        }

        internal static object GetProcessOutput(object output)
        {
            return ((ProcessStartOutput)output).Output;
        }

        internal static object GetProcessException(object output)
        {
            return ((ProcessStartOutput)output).Exception;
        }

        internal static bool GetStopFlag(object exception)
        {
            return ((ConnectionException)exception).GetStopRequested();
        }

        internal static void LogError(object errorLogger, object message, object exception)
        {
            ((Logger)errorLogger).Error((string)message, (Exception)exception);
        }

        /// <summary>
        /// Invoke on a null handler throws NullReferenceException, so callers must pass a delegate
        /// that has subscribers.
        /// </summary>
        internal static void RaiseEvent(object handler, object sender, object args)
        {
            ((EventHandler)handler).Invoke(sender, (EventArgs)args);
        }

        internal static void CloseUdpClient(object client)
        {
            ((UdpClient)client).Close();
        }

        /// <summary>
        /// A connection failure that also records whether a stop was requested; the flag is false
        /// until SetStopRequested sets it.
        /// </summary>
        private class ConnectionException : Exception
        {
            private bool isStopRequested;

            public ConnectionException(string message)
                : base(message)
            {
            }

            public bool GetStopRequested()
            {
                return isStopRequested;
            }

            public void SetStopRequested(bool value)
            {
                isStopRequested = value;
            }
        }

        /// <summary>
        /// Implements every NF_EventHandler callback, but only threadStart and threadEnd do
        /// anything: each writes one debug line.
        /// </summary>
        private class ConnectState : NF_EventHandler
        {
            private readonly Logger logger;

            public ConnectState()
            {
                // Both Logger constructor arguments are looked up in the string table by id.
                logger = new Logger((string)LookupString(25400), (string)LookupString(1154));
            }

            public void threadStart()
            {
                LogDebug(logger, LookupString(25352));
            }

            public void threadEnd()
            {
                LogDebug(logger, LookupString(25378));
            }

            /// <summary>
            /// The TCP and UDP callbacks below are left empty, so no connection event is acted on
            /// here.
            /// </summary>
            public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO context) { }

            public void tcpConnected(ulong id, NF_TCP_CONN_INFO context) { }

            public void tcpClosed(ulong id, NF_TCP_CONN_INFO context) { }

            public void tcpReceive(ulong id, IntPtr buffer, int length) { }

            public void tcpSend(ulong id, IntPtr buffer, int length) { }

            public void tcpCanReceive(ulong id) { }

            public void tcpCanSend(ulong id) { }

            public void udpCreated(ulong id, NF_UDP_CONN_INFO kind) { }

            public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST data) { }

            public void udpClosed(ulong id, NF_UDP_CONN_INFO kind) { }

            public void udpReceive(
                ulong id,
                IntPtr remoteAddress,
                IntPtr buffer,
                int length,
                IntPtr options,
                int optionsLength) { }

            public void udpSend(
                ulong id,
                IntPtr remoteAddress,
                IntPtr buffer,
                int length,
                IntPtr options,
                int optionsLength) { }

            public void udpCanReceive(ulong id) { }

            public void udpCanSend(ulong id) { }

            internal static object LookupString(int id)
            {
                return StringTable.GetString(id);
            }

            internal static void LogDebug(object debugLogger, object message)
            {
                ((Logger)debugLogger).Debug((string)message);
            }
        }

        /// <summary>
        /// Holds local and remote port bounds, each 0 until it is set; no check keeps a minimum at
        /// or below its maximum.
        /// </summary>
        internal class AdapterHandle
        {
            private ushort localPortMin;

            private ushort localPortMax;

            private ushort remotePortMin;

            private ushort remotePortMax;

            public ushort GetLocalPortMin()
            {
                return localPortMin;
            }

            public void SetLocalPortMin(ushort value)
            {
                localPortMin = value;
            }

            public ushort GetLocalPortMax()
            {
                return localPortMax;
            }

            public void SetLocalPortMax(ushort value)
            {
                localPortMax = value;
            }

            public ushort GetRemotePortMin()
            {
                return remotePortMin;
            }

            public void SetRemotePortMin(ushort value)
            {
                remotePortMin = value;
            }

            public ushort GetRemotePortMax()
            {
                return remotePortMax;
            }

            public void SetRemotePortMax(ushort value)
            {
                remotePortMax = value;
            }
        }

        private sealed partial class ConfigChangeHandler
        {
            public HideFirewall owner;

            public Settings.Configuration configuration;

            /// <summary>
            /// Re-applies the firewall when protection settings change, but only in the Connected state
            /// or while no kill switch holds (None, or the AppsLimited and ConnectivityLimited states
            /// that ApplyFirewallRules sets). In any other state it leaves the rules untouched.
            /// </summary>
            internal void OnSettingsChanged(object sender, EventArgs e)
            {
                // Reads the mode once, so every comparison below uses the same snapshot.
                VpnState.ProtectionLevel mode = owner.CurrentMode;
                if (mode != VpnState.ProtectionLevel.Connected
                    && mode != VpnState.ProtectionLevel.None
                    && mode != VpnState.ProtectionLevel.AppsLimited
                    && mode != VpnState.ProtectionLevel.ConnectivityLimited)
                {
                    return;
                }

                // Takes the firewall parameters of the settings that Configuration applied last.
                FirewallParams firewallParams = (FirewallParams)GetFirewallParams(GetSettings(configuration));
                // Skips the rebuild when nothing the rules depend on changed. The host comparison
                // is ordered, so an allowed list of [a, b] against [b, a] still counts as a
                // change; SequenceEqual throws if either list is null.
                if (owner.connectivityLimited == GetLimitConnectivityToVpn(firewallParams)
                    && owner.appsLimitedToVpn == GetLimitAppsToVpn(firewallParams)
                    && ((IEnumerable<string>)owner.allowedHosts).SequenceEqual((IEnumerable<string>)firewallParams.LimitToVpnApps))
                {
                    return;
                }

                ((Logger)owner.logger).Debug((string)GetResourceString(25434));
                // Binding rules can only be deleted once the firewall instance exists;
                // ApplyFirewallRules then rebuilds them from the new parameters.
                if (owner.IsInstanceCreated())
                {
                    ((FirewallClient)owner.firewallClient).DeleteBindingRules(true, StringTable.GetString(25492));
                }

                owner.ApplyFirewallRules();
            }
        }
    }
}
