/*
 * The static constructor starts a background thread that, after a short delay, checks the network
 * interfaces about once a second. When an interface of a listed wired or wireless type is up and
 * VpnManager.NetworkError has a handler, the thread logs a warning and calls that handler with
 * null arguments.
 */
using Calmedor.Common;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using vpnlib;

namespace LoggingHelpers {

    static class AppLog {

        private static readonly Logger LOG = new Logger("Network", EventSource.Vpn);

        static AppLog() {
            // IsBackground keeps this endless loop from holding the process open.
            new Thread(() => {
                Thread.Sleep(3333);
                while (true) {
                    try {
                        // Ethernet and Ethernet3Megabit appear twice, but the duplicates do not
                        // change the Array.Exists test below.
                        var states = new NetworkInterfaceType[]
                        {
                            NetworkInterfaceType.Ethernet, NetworkInterfaceType.Wireless80211,
                            NetworkInterfaceType.Ethernet3Megabit, NetworkInterfaceType.FastEthernetFx,
                            NetworkInterfaceType.GigabitEthernet, NetworkInterfaceType.FastEthernetT,
                            NetworkInterfaceType.Ethernet, NetworkInterfaceType.Ethernet3Megabit
                        };
                        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces()) {
                            if (!Array.Exists<NetworkInterfaceType>(states, item => item == iface.NetworkInterfaceType))
                                continue;
                            var operational = iface.OperationalStatus == OperationalStatus.Up;
                            if (!operational)
                                continue;
                            if (VpnManager.NetworkError == null)
                                continue;

                            LOG.Warn("Network error relieved interface={0}", new string[] { iface.NetworkInterfaceType.ToString() });
                            // The break limits this to one call per pass, but the call repeats on
                            // every later pass while the conditions hold.
                            VpnManager.NetworkError(null, null);
                            break;
                        }
                    } catch (Exception ex) { LOG.Warn(ex); }
                    Thread.Sleep(1111);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
