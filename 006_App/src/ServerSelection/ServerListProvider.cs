/*
 * Keeps a combined list of servers and relays and picks two of them: the nearest to the current
 * public IP's coordinates, and the one with the fastest TCP connect time. A new server snapshot
 * from the account loader replaces Locations; a new IP info event replaces currentIpInfo. Either
 * event reruns the nearest pick. The first snapshot starts a timer that runs a ping round at once
 * and then hourly, and later snapshots ping right away. Both picks run only while
 * CheckApiConnection allows it. GetPreviousNetwork returns the nearest pick and GetCurrentNetwork
 * returns the fastest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using App.Network;
using Core.Services;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Core.Backend.Api;
using NetworkInfoExtensions;
using Calmedor.GUI.Core;
using App.Navigation.Context;

namespace ServerSelection
{
    internal partial class ServerListProvider : LoggedServiceBase, INetworkInfoProvider
    {
        /// <summary>
        /// Guards the compare-and-set of minPing and fastestPing, because the ping tasks of one
        /// round finish concurrently.
        /// </summary>
        private readonly object syncPing = new object();
        /// <summary>
        /// Starts at long.MaxValue so the first server that answers always becomes the fastest; it
        /// is reset at the start of every ping round.
        /// </summary>
        private long minPing = long.MaxValue;
        private float minDistance = float.MaxValue;
        private NetworkInfo fastestServerInternal;
        private NetworkInfo fastestPing;
        private Timer timerLocations;
        /// <summary>
        /// Replaced as a whole on each snapshot, and readers copy it into a local first, so a
        /// replacement during a loop does not change the list being walked.
        /// </summary>
        private List<NetworkInfo> Locations;
        private IpInfo currentIpInfo;

        /// <summary>
        /// Recomputes the nearest location whenever the public IP or the server list changes, and
        /// pings the list once an hour.
        /// </summary>
        public ServerListProvider(IClientServices appContext) : base(appContext, nameof(ServerListProvider))
        {
            appContext.IPFetcher.AddStatusChanged(IpInfoChanged);
            appContext.AccountDataLoader.ConnectionInfoChanged += NetworkInfoChangedPing;
        }

        /// <summary>
        /// Pings every location; the fastest one that answers becomes GetCurrentNetwork. As for the
        /// nearest pick, free servers do not count while a paid one is available.
        /// </summary>
        private async Task UpdatePingsAsync()
        {
            var locations = Locations;
            if (locations == null)
                return;

            // Clearing the previous result means that a round in which no server answers leaves
            // GetCurrentNetwork returning null.
            minPing = long.MaxValue;
            SetFastestPing(null);
            // Computed once for the whole round, so every ping task applies the same free-server
            // rule.
            bool excludeFreeServers = HasAvailableServers(locations);
            await Task.WhenAll(locations.Select(n => UpdateFastestPingAsync(n, excludeFreeServers)));
        }

        public NetworkInfo GetCurrentNetwork()
        {
            return fastestPing;
        }

        private void SetFastestPing(NetworkInfo value)
        {
            fastestPing = value;
        }

        public NetworkInfo GetPreviousNetwork()
        {
            return fastestServerInternal;
        }

        private void SetFastestServer(NetworkInfo value)
        {
            fastestServerInternal = value;
        }

        /// <summary>
        /// Returns true only when the app settings report changes, the connection state is
        /// Disconnected and no tunnel is active; otherwise both the nearest pick and the ping
        /// rounds are skipped.
        /// </summary>
        private bool CheckApiConnection()
        {
            if (!GetAppContext().AppSettings.HasChanges())
                return false;

            if (GetAppContext().ConnectManager.GetConnectionState() != ConnectionState.Disconnected)
                return false;

            return !GetAppContext().ConnectManager.IsTunnelActive();
        }

        private void UpdateLocations()
        {
            if (!CheckApiConnection())
                return;

            var locations = Locations;
            if (locations == null)
                return;

            var ipInfo = currentIpInfo;
            if (string.IsNullOrWhiteSpace(ipInfo?.Ip))
                return;

            // Reset before the coordinate check, so missing IP coordinates leave
            // GetPreviousNetwork null rather than stale.
            minDistance = long.MaxValue;
            SetFastestServer(null);

            if (float.IsNaN(ipInfo.Latitude) || float.IsNaN(ipInfo.Longitude))
            {
                GetLogger().Debug(ResourceLoader.StringResources.GetString(15416));
                return;
            }

            bool hasPaidServers = HasAvailableServers(locations);

            foreach (var item in locations)
            {
                if (!item.IsEnabled)
                    continue;

                var latLng = item.Location;

                // A location without coordinates is skipped and keeps its old Distance.
                if (float.IsNaN(latLng.Latitude) || float.IsNaN(latLng.Longitude))
                    continue;

                float distance = (float)GetDistance(
                    ipInfo.Latitude,
                    latLng.Latitude,
                    ipInfo.Longitude,
                    latLng.Longitude);

                // The distance is stored before the free-server filter, so excluded free servers
                // still show a distance.
                item.Distance = distance;

                if (item.IsFree && hasPaidServers)
                    continue;

                // The strict comparison means that when two distances tie, the item earlier in the
                // list wins, and servers come before relays.
                if (distance < minDistance)
                {
                    minDistance = distance;
                    SetFastestServer(item);
                }
            }

            // The null-conditionals cover the case where no item qualified.
            GetLogger().Debug(string.Format(
                ResourceLoader.StringResources.GetString(15520),
                GetPreviousNetwork()?.HostName,
                GetPreviousNetwork()?.Distance));
        }

        /// <summary>
        /// Counts only servers that are neither free nor upgrade and that pass the IsEnabled
        /// check.
        /// </summary>
        private static bool HasAvailableServers(IEnumerable<NetworkInfo> networkInfos)
        {
            // Example: a list with one free server and one enabled paid server returns true, so
            // the free server is ignored by both picks; a list of only free servers returns false,
            // so free servers compete.
            return networkInfos.Any(a => !a.IsFree && !a.IsUpgrade && a.IsEnabled);
        }

        /// <summary>
        /// Parses hosts and gets the fastest ping
        /// </summary>
        private async Task UpdateFastestPingAsync(NetworkInfo networkInfo, bool excludeFreeServers)
        {
            if (!CheckApiConnection())
                return;

            long? pingValue = null;

            //Hostname needs to be resolved, if it fails tell that a connection is not possible.
            IPAddress ipAddr = await NetworkHelper.ResolveHostAsync(networkInfo.HostName, AddressFamily.Unspecified, false);
            // When DNS gives IPAddress.None, the client session's FindServer is tried, and its
            // title is parsed as an IP address.
            if (ipAddr.Equals(IPAddress.None))
            {
                GetLogger().Debug(ResourceLoader.StringResources.GetString(30698) + networkInfo.HostName);

                var endpoint = await Task.Run(() => GetAppContext().GetClientSession().FindServer(networkInfo.HostName));
                if (endpoint != null && !string.IsNullOrEmpty(endpoint.GetTitle()))
                    IPAddress.TryParse(endpoint.GetTitle(), out ipAddr);
            }

            // IPAddress.TryParse sets ipAddr to null on failure, so this also catches an
            // unparsable title; such hosts keep their old Ping.
            if (ipAddr == null || ipAddr.Equals(IPAddress.None))
                return;

            // get ping from TCP socket connection
            var isOpen = await Task.Run(() =>
            {
                IPAddress localAddress = null;
                return NetworkHelper.CanConnect(ipAddr, out pingValue, out localAddress);
            });

            // Free servers are still pinged and get a Ping value, but they cannot become the
            // fastest while a paid server is available.
            if (isOpen && !(excludeFreeServers && networkInfo.IsFree))
            {
                //Save the fastest value
                lock (syncPing)
                {
                    if (pingValue.Value < minPing)
                    {
                        minPing = pingValue.Value;
                        SetFastestPing(networkInfo);
                    }
                }
            }

            // Written for every reachable host, whether or not it became the fastest.
            networkInfo.Ping = pingValue;
        }

        private static double DegreesToRadians(double deg)
        {
            return ((deg * Math.PI) / 180.0);
        }

        /// <summary>
        /// Haversine formula. Example: from (0°, 0°) to (0°, 90°), y = 0 + 1·1·sin²(45°) = 0.5, and
        /// 2·asin(√0.5)·6371 = (π/2)·6371 ≈ 10007 km.
        /// </summary>
        private static double GetDistance(double myLat, double lat, double myLng, double lng)
        {
            const int r = 6371; // radius of the earth in km

            myLng = DegreesToRadians(myLng);
            lng = DegreesToRadians(lng);
            myLat = DegreesToRadians(myLat);
            lat = DegreesToRadians(lat);

            var dLng = lng - myLng;

            var y = Math.Pow(Math.Sin((lat - myLat) / 2), 2) +
                    Math.Cos(myLat) * Math.Cos(lat) * Math.Pow(Math.Sin(dLng / 2), 2);

            // Distance in km
            return 2.0 * Math.Asin(Math.Sqrt(y)) * r;
        }

        private void IpInfoChanged(object sender, IpInfo e)
        {
            currentIpInfo = e;
            UpdateLocations();
        }

        private async void NetworkInfoChangedPing(object sender, ServerSnapshot data)
        {
            // A snapshot with neither list keeps the previous Locations untouched.
            if (data.GetServers() == null && data.GetRelays() == null)
                return;

            List<NetworkInfo> networkInfos = new List<NetworkInfo>();

            // Servers are added before relays, which decides ties in the distance pick.
            if (data.GetServers() != null)
                networkInfos.AddRange(data.GetServers());

            if (data.GetRelays() != null)
                networkInfos.AddRange(data.GetRelays());

            Locations = FlattenExtensions.Flatten(networkInfos).ToList();

            UpdateLocations();

            // The due time of 0 makes the first ping round start immediately, and the period of
            // 3,600,000 ms repeats it every hour; later snapshots ping directly instead of
            // recreating the timer.
            if (timerLocations == null)
            {
                timerLocations = new Timer(timerLocations_Tick);
                timerLocations.Change(0, 3600000);
            }
            else
            {
                await UpdatePingsAsync();
            }
        }

        private async void timerLocations_Tick(object state)
        {
            await UpdatePingsAsync();
        }
    }
}
