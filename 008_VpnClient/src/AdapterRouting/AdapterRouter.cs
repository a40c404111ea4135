/*
 * Finds the local adapter that would carry traffic to a named host. The host is resolved and the
 * operating system's best-interface lookup is asked first. If that lookup reports the network
 * unreachable, a fallback makes a trial connection and matches the local address it used against
 * the addresses of running interfaces. Any other failure becomes a Win32Exception. The constructor
 * subscribes to network change notifications so that each change re-runs InitAdapters.
 */
namespace AdapterRouting
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using Calmedor.Common;
    using Calmedor.Common.Logging;
    using Calmedor.VpnLib.Settings;
    using IpRanges;
    using NetworkAdapters;
    using NetworkLogging;
    using NetworkRoutes;
    using Resources;

    internal partial class AdapterRouter
    {
        /// <summary>
        /// Win32 error code for an unreachable network; it is the only lookup failure that triggers
        /// the fallback search.
        /// </summary>
        private const int ErrorNetworkUnreachable = 1231;

        private readonly Configuration configuration;
        private readonly ILogger logger;
        private static readonly object sLock;
        private long lastCheckedDateTime;
        private object currentAdapter;

        internal AdapterRouter(
            Configuration configuration)
        {
            this.configuration = configuration;
            this.logger = LoggerFactory.Get(StringResources.GetString(2536));
            NetworkChangeNotifier notifier = new NetworkChangeNotifier();
            notifier.NetworkChanged += this.OnNetworkChanged;
            notifier.RegisterNetworkListeners();
        }

        private NetworkAdapter GetAdapterForTarget(
            string destinationHost)
        {
            System.Net.IPAddress address;
            uint index;
            int result;
            int r;

            // Blocking on Result makes the caller's thread wait for resolution, and a resolution
            // failure surfaces as an AggregateException.
            address = NetworkHelper.ResolveHostAsync(
                destinationHost,
                AddressFamily.Unspecified,
                true).Result;
            // GetBestInterface takes the destination as a 32-bit IPv4 value, so the resolved
            // address is converted first.
            index = IpRangeHelper.ToUInt32Address(address);
            r = IpHelperNative.GetBestInterface(index, out result);

            // Zero means success, and result then holds the interface index.
            if (r == 0)
            {
                return new NetworkAdapter(result);
            }

            using (var log = this.logger.GetSubLogger(StringResources.GetString(2650)))
            {
                log.Error(string.Format(
                    StringResources.GetString(2692),
                    r), null);

                // For any other code, or when the fallback returns 0, control falls through to the
                // throw below.
                if (r == ErrorNetworkUnreachable)
                {
                    log.Debug(StringResources.GetString(2782));
                    result = AdapterRouter.FindInterfaceIndex(address);

                    if (result > 0)
                    {
                        log.Debug(string.Format(
                            StringResources.GetString(2852),
                            result));

                        return new NetworkAdapter(result);
                    }
                }
            }

            // The exception carries the original lookup code, e.g. 1231 when the fallback also
            // found nothing.
            throw new Win32Exception(r);
        }

        /// <summary>
        /// Returns the IPv4 index of the interface owning the local address a trial connection to
        /// the target used, or 0 if the connection fails or no running interface holds that
        /// address.
        /// </summary>
        private static int FindInterfaceIndex(System.Net.IPAddress target)
        {
            long? luid = null;
            System.Net.IPAddress localAddress = null;

            if (!NetworkHelper.CanConnect(
                target,
                out luid,
                out localAddress))
            {
                return 0;
            }

            {
                foreach (NetworkInterface ni in NetworkInterface
                    .GetAllNetworkInterfaces()
                    .Where((c) => c.OperationalStatus
                        == OperationalStatus.Up))
                {
                    IPInterfaceProperties properties
                        = ni.GetIPProperties();

                    using (var e = properties
                        .UnicastAddresses.GetEnumerator())
                    {
                        while (e.MoveNext())
                        {
                            if (e.Current.Address.Equals(localAddress))
                            {
                                // The first running interface with a matching unicast address
                                // wins.
                                return properties
                                    .GetIPv4Properties().Index;
                            }
                        }
                    }
                }
            }

            return 0;
        }

        private void OnNetworkChanged(
            object sender,
            EventArgs e)
        {
            // The sender and event data are ignored, so every change triggers a full
            // re-initialisation with a null first argument.
            this.InitAdapters(null, StringResources.GetString(3104));
        }
    }
}
