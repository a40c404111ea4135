using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using ComLib;
using DotRas;
using Resources;

namespace vpnlib.Vpn.Ras
{
    public static class RasHelper
    {
        /// <summary>
        /// Offers IKEv2, SSTP and PPTP in that order. L2TP is handled by the mappings below but is
        /// not yielded here.
        /// </summary>
        internal static IEnumerable<VpnProtocol> EnumerateProtocols()
        {
            yield return VpnProtocol.IKEv2;
            yield return VpnProtocol.SSTP;
            yield return VpnProtocol.Pptp;
        }

        public static void PrepareRasBook(string path)
        {
            // The using block disposes the endpoint even if Apply throws.
            using (var book = new ServerEndpoint(path))
            {
                book.Apply();
            }
        }

        internal static RasVpnStrategy ToRasStrategy(VpnProtocol p) {
            switch (p) {
                case VpnProtocol.IKEv2: return RasVpnStrategy.Ikev2Only;
                case VpnProtocol.Pptp: return RasVpnStrategy.PptpOnly;
                case VpnProtocol.L2TP: return RasVpnStrategy.L2tpOnly;
                case VpnProtocol.SSTP: return RasVpnStrategy.SstpOnly;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Exact inverse of ToRasStrategy for the four "Only" strategies. Any other strategy value
        /// throws NotSupportedException.
        /// </summary>
        internal static VpnProtocol ToVpnProtocol(RasVpnStrategy s) {
            switch (s) {
                case RasVpnStrategy.PptpOnly: return VpnProtocol.Pptp;
                case RasVpnStrategy.L2tpOnly: return VpnProtocol.L2TP;
                case RasVpnStrategy.SstpOnly: return VpnProtocol.SSTP;
                case RasVpnStrategy.Ikev2Only: return VpnProtocol.IKEv2;
                default: throw new NotSupportedException();
            }
        }
        internal static RasDevice FindRasDevice(VpnProtocol protocol) {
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
            matchedDeviceName = matchedDeviceName.ToLower();
            // First throws InvalidOperationException when no VPN-type device name contains the
            // resource string. Both sides are lowercased, so the match ignores case, and the first
            // match in device order wins.
            return RasDevice.GetDevices().First(d => d.DeviceType == RasDeviceType.Vpn && d.Name.ToLower().Contains(matchedDeviceName));
        }

        internal static string GetProtocolName(VpnProtocol p) {
            switch(p) {
                case VpnProtocol.Pptp: return (string)ResourceStrings.Get(7450);
                case VpnProtocol.L2TP: return (string)ResourceStrings.Get(7478);
                case VpnProtocol.IKEv2: return (string)ResourceStrings.Get(7506);
                case VpnProtocol.SSTP: return (string)ResourceStrings.Get(7536);
                // Unknown protocols give an empty name rather than throwing, unlike the other
                // mappings.
                default: return "";
            }
        }

        internal static RasEntry CreateRasEntry(VpnProtocol p) {
            RasEntry r = new RasEntry();
            r.SetFlags(0);
            r.SetOptions(0);
            r.SetEnabled(true);
            r.SetAddress((string)ResourceStrings.Get(7564));

            RasEntryProperties properties;

            switch (p) {
                case VpnProtocol.IKEv2:
                    r.SetProtocol(VpnProtocol.IKEv2);
                    // IKEv2 keeps default properties, with no remote-access or encryption
                    // settings.
                    r.SetProperties(new RasEntryProperties());
                    break;
                case VpnProtocol.Pptp:
                    r.SetProtocol(VpnProtocol.Pptp);
                    properties = new RasEntryProperties();
                    properties.SetRemoteAccess(false);
                    properties.SetEncryptionRequired(true);
                    r.SetProperties(properties);
                    break;
                case VpnProtocol.L2TP:
                    r.SetProtocol(VpnProtocol.L2TP);
                    properties = new RasEntryProperties();
                    properties.SetRemoteAccess(false);
                    properties.SetEncryptionRequired(true);
                    // Only L2TP gets its own server address and an explicit tunnel type.
                    properties.SetServerAddress((string)ResourceStrings.Get(7598));
                    properties.SetTunnelType(TunnelType.L2tp);
                    r.SetProperties(properties);
                    break;
                case VpnProtocol.SSTP:
                    r.SetProtocol(VpnProtocol.SSTP);
                    properties = new RasEntryProperties();
                    properties.SetRemoteAccess(false);
                    properties.SetEncryptionRequired(true);
                    r.SetProperties(properties);
                    break;
                // Unknown protocols give null, so callers must check the result before using it.
                default:
                    return null;
            }

            return r;
        }
    }
}
