/*
 * Holds the route entries to delete, which Newtonsoft.Json reads and writes under the key
 * "RoutesToDelete"; the constructor starts with an empty list so a new plan has no null list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RouteCleanup
{ 
    class RouteDeletionPlan
    {
        public RouteDeletionPlan()
        {
            this.routesToDelete = new List<RouteManagement.RouteTable.RouteEntry>();
        }

        private List<RouteManagement.RouteTable.RouteEntry> routesToDelete;

        [JsonProperty("RoutesToDelete")]
        public List<RouteManagement.RouteTable.RouteEntry> RoutesToDelete
        {
            get
            {
                return this.routesToDelete;
            }
            // Stores the given list reference itself, so the caller and the plan then share one
            // list.
            set
            {
                this.routesToDelete = value;
            }
        }
    }
}
