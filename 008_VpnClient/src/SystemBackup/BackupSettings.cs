/*
 * Holds backup state that is serialized to JSON under fixed keys: adapter filters, a route cleanup
 * request and DNS servers. The constructor gives the first two empty defaults.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ItemSelection;
using RouteCleanup;

namespace SystemBackup
{
	internal class BackupSettings
	{
        [JsonProperty("NetworkAdaptersBackup")]
		internal IReadOnlyCollection<ItemFilter> NetworkAdaptersBackup { get; set; }

		[JsonProperty("HideFirewallBackup")]
		internal RouteCleanupRequest HideFirewallBackup { get; set; }

		/// <summary>The DNS servers DNS leak protection set on the adapters it backed up.</summary>
		[JsonProperty("SafeDns")]
		internal Calmedor.ComLib.SafeDns SafeDns { get; set; }

        public BackupSettings()
        {
            // A new instance therefore starts with an empty filter list instead of null.
            NetworkAdaptersBackup = new List<ItemFilter>();
            HideFirewallBackup = new RouteCleanupRequest();
		}
	}
}
