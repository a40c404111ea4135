/*
 * Maps the VPN protocols the client handles to Windows RAS (DotRas) settings: the dial strategy,
 * the VPN device, a resource-based entry name and the phonebook entry's dial settings. The
 * phonebook at a given path is synced through RasEntryManager. The protocol and strategy mappings
 * cover the same four protocols, but EnumProfiles yields only three of them. Device names, entry
 * names, the server address and the L2TP label come from ResourceStrings by numeric id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Calmedor.ComLib;
using DotRas;
using Networking;
using RasConnectionManagement;
using Resources;
using Sessions;

namespace Calmedor.VpnLib.Vpn.Ras
{
    public static class RasHelper
    {
        /// <summary>
        /// A lazy iterator that yields IKEv2, then SSTP, then PPTP; it does not yield L2TP.
        /// </summary>
        internal static IEnumerable<VpnProtocol> EnumProfiles()
        {
            yield return VpnProtocol.IKEv2;
            yield return VpnProtocol.SSTP;
            yield return VpnProtocol.Pptp;
        }

        public static void PrepareRasBook(string path)
        {
            // The using block disposes the manager after syncing, even if SyncEntries throws.
            using (var book = new RasEntryManager(path))
            {
                book.SyncEntries();
            }
        }

        /// <summary>
        /// The inverse of GetVpnProtocol for the four protocols; any other value throws
        /// NotSupportedException.
        /// </summary>
        internal static RasVpnStrategy GetVpnStrategy(VpnProtocol p) {
            switch (p) {
                case VpnProtocol.IKEv2: return RasVpnStrategy.Ikev2Only;
                case VpnProtocol.Pptp: return RasVpnStrategy.PptpOnly;
                case VpnProtocol.L2TP: return RasVpnStrategy.L2tpOnly;
                case VpnProtocol.SSTP: return RasVpnStrategy.SstpOnly;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Round-trips with GetVpnStrategy, so GetVpnProtocol(GetVpnStrategy(p)) == p for the four
        /// protocols; any other strategy throws.
        /// </summary>
        internal static VpnProtocol GetVpnProtocol(RasVpnStrategy s) {
            switch (s) {
                case RasVpnStrategy.PptpOnly: return VpnProtocol.Pptp;
                case RasVpnStrategy.L2tpOnly: return VpnProtocol.L2TP;
                case RasVpnStrategy.SstpOnly: return VpnProtocol.SSTP;
                case RasVpnStrategy.Ikev2Only: return VpnProtocol.IKEv2;
                default: throw new NotSupportedException();
            }
        }
        internal static RasDevice GetDevice(VpnProtocol protocol) {
            string matchedDeviceName;
            switch (protocol) {
                case VpnProtocol.IKEv2:
                    matchedDeviceName = (string)ResourceStrings.Get(7384);
                    break;
                case VpnProtocol.Pptp:
                    matchedDeviceName = (string)ResourceStrings.Get(7402);
                    break;
                case VpnProtocol.L2TP:
                    matchedDeviceName = (string)ResourceStrings.Get(7418);
                    break;
                case VpnProtocol.SSTP:
                    matchedDeviceName = (string)ResourceStrings.Get(7434);
                    break;
                default: throw new NotSupportedException();
            }
            // Both sides are lowercased with the current culture, so the match is a
            // case-insensitive substring test rather than an exact name comparison.
            matchedDeviceName = matchedDeviceName.ToLower();
            // First returns the first VPN device in enumeration order whose name contains the
            // resource text, and throws InvalidOperationException if no device matches.
            return RasDevice.GetDevices().First(d => d.DeviceType == RasDeviceType.Vpn && d.Name.ToLower().Contains(matchedDeviceName));
        }

        internal static string DecorateEntryName(VpnProtocol p) {
            switch(p) {
                case VpnProtocol.Pptp: return (string)ResourceStrings.Get(7450);
                case VpnProtocol.L2TP: return (string)ResourceStrings.Get(7478);
                case VpnProtocol.IKEv2: return (string)ResourceStrings.Get(7506);
                case VpnProtocol.SSTP: return (string)ResourceStrings.Get(7536);
                // Unlike the mapping methods above, an unhandled protocol gives an empty name
                // instead of throwing.
                default: return "";
            }
        }

        /// <summary>
        /// The dial settings of the phonebook entry for a protocol: redial count and pause, server address,
        /// protocol, and the authentication the entry requires.
        /// </summary>
        internal static ConnectionSettings GetConnectionSettings(VpnProtocol p) {
            ConnectionSettings r = new ConnectionSettings();
            // Pause and count are both zero for every protocol, and every protocol gets the same
            // server address.
            r.SetRedialPause(0);
            r.SetRedialCount(0);
            r.SetAddress((string)ResourceStrings.Get(7564));

            SessionState properties;

            switch (p) {
                case VpnProtocol.IKEv2:
                    r.SetProtocol(VpnProtocol.IKEv2);
                    // IKEv2 gets a SessionState left at its defaults, without the visibility and
                    // enabled settings the other three set.
                    r.SetSession(new SessionState());
                    break;
                case VpnProtocol.Pptp:
                    r.SetProtocol(VpnProtocol.Pptp);
                    properties = new SessionState();
                    properties.SetVisible(false);
                    properties.SetEnabled(true);
                    r.SetSession(properties);
                    break;
                case VpnProtocol.L2TP:
                    r.SetProtocol(VpnProtocol.L2TP);
                    properties = new SessionState();
                    properties.SetVisible(false);
                    properties.SetEnabled(true);
                    // Only L2TP gets its own pre-shared key, which the client sends.
                    properties.SetLabel((string)ResourceStrings.Get(7598));
                    // Together with the label above, this is the only case that sets a handler;
                    // the others keep SessionState's default handler.
                    properties.SetHandler(AuthenticationMode.Client);
                    r.SetSession(properties);
                    break;
                case VpnProtocol.SSTP:
                    r.SetProtocol(VpnProtocol.SSTP);
                    properties = new SessionState();
                    properties.SetVisible(false);
                    properties.SetEnabled(true);
                    r.SetSession(properties);
                    break;
                default:
                    // An unhandled protocol yields null instead of throwing, so callers must check
                    // the result.
                    return null;
            }

            return r;
        }
    }
}
