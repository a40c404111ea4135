/*
 * Carries a list of IP forwarding rows to delete, read and written as JSON under the key
 * "RoutesToDelete".
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using NetworkRoutes;

namespace RouteCleanup
{
    class RouteCleanupRequest
    {
        private List<IpHelperNative.IpForwardRow> _purgeTask;
        [JsonProperty("RoutesToDelete")] public List<IpHelperNative.IpForwardRow> RoutesToDelete { get => _purgeTask; set => _purgeTask = value; }

        public RouteCleanupRequest()
        {
            // Starting with an empty list means a new request holds no routes rather than null.
            RoutesToDelete = new List<IpHelperNative.IpForwardRow>();
        }
    }
}
