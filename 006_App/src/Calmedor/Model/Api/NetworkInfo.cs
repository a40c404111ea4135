using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Calmedor.Core.Backend.Api
{
	class NetworkInfo
	{
		private int id;
		private string displayName;
		private string flag;
		private string hostname;
		private bool canUse;
		private bool isFavorite;
		private HashSet<string> tags;
		private List<NetworkInfo> children;

		[JsonProperty("id")]
		public int Id { get => id; set { id = value; } }

		[JsonProperty("displayName")]
		public string DisplayName { get => displayName; set { displayName = value; } }

		[JsonProperty("flag")]
		public string Flag { get => flag; set { flag = value; } }

		[JsonProperty("hostname")]
		public string HostName { get => hostname; set { hostname = value; } }

		/// <summary>
		/// Tag checks are case-sensitive; a JSON "tags": null leaves Tags null, and these getters then
		/// throw.
		/// </summary>
		[JsonIgnore]
		public bool IsNotProSlot => !tags.Contains("pro-slot");

		[JsonIgnore]
		public bool IsNotHidden => !tags.Contains("dedicated");

		[JsonIgnore]
		public bool IsVirtual => tags.Contains("virtual");

		[JsonIgnore]
		public bool IsStreaming => tags.Contains("streaming");

		/// <summary>
		/// A location kept for paid plans: listed, but choosing it offers the upgrade.
		/// </summary>
		[JsonIgnore]
		public bool IsUpgrade => !IsNotProSlot;

		/// <summary>
		/// Only the exact id -2 marks a custom entry.
		/// </summary>
		[JsonIgnore]
		public bool IsCustom => Id == -2;

		/// <summary>
		/// Ignored by JSON, so this and IsFavorite are false after deserializing until set.
		/// </summary>
		[JsonIgnore]
		public bool CanUse { get => canUse; set { canUse = value; } }

		[JsonIgnore]
		public bool IsFavorite { get => isFavorite; set { isFavorite = value; } }

		[JsonProperty("tags")]
		public HashSet<string> Tags { get => tags; set { tags = value; } }

		[JsonProperty("children")]
		public List<NetworkInfo> Children { get => children; set => children = value; }

		/// <summary>
		/// Needs Children set, like the tag checks.
		/// </summary>
		[JsonIgnore]
		public bool HasChildren => Children.Count > 0;

		[JsonProperty("description")]
		public string Description { get; set; }

		[JsonProperty("keywords")]
		public List<string> Keywords { get; set; } = new List<string>();

		[JsonProperty("aliases")]
		public List<string> Aliases { get; set; } = new List<string>();

		[JsonProperty("parentId")]
		public int ParentId { get; set; }

		[JsonProperty("location")]
		public LocationInfo Location { get; set; } = new LocationInfo();

		[JsonProperty("enabled")]
		public bool IsEnabled { get; set; } = true;

		[JsonProperty("entryDisabled")]
		public bool IsEntryDisabled { get; set; }

		[JsonProperty("exitDisabled")]
		public bool IsExitDisabled { get; set; }

		[JsonProperty("free")]
		public bool IsFree { get; set; }

		[JsonProperty("unlimitedFree")]
		public bool IsUnlimitedFree { get; set; }

		[JsonProperty("recommended")]
		public bool IsRecommended { get; set; }

		[JsonProperty("flagged")]
		public bool IsFlagged { get; set; }

		[JsonProperty("labelBold")]
		public bool IsLabelBold { get; set; }

		[JsonProperty("labelBestEffort")]
		public bool IsLabelBestEffort { get; set; }

		[JsonProperty("labelPreferred")]
		public bool IsLabelPreferred { get; set; }

		/// <summary>
		/// The host name under the name the tray menu's copies and the custom entry (Id -2, whose
		/// address the user types) use; a connect goes to HostName.
		/// </summary>
		[JsonIgnore]
		public string ServerAddress { get => HostName; set => HostName = value; }

		/// <summary>
		/// Round-trip time in milliseconds of the last probe, null when the server did not answer.
		/// </summary>
		[JsonIgnore]
		public long? Ping { get; set; }

		/// <summary>
		/// Distance in kilometres from the public IP's location, set by the nearest-location pick.
		/// </summary>
		[JsonIgnore]
		public float Distance { get; set; }

		/// <summary>
		/// The two locations of a multihop route; both are null for a single location.
		/// </summary>
		[JsonIgnore]
		public NetworkInfo Entry { get; set; }

		[JsonIgnore]
		public NetworkInfo Exit { get; set; }

		[JsonIgnore]
		public bool IsMultihop => Entry != null && Exit != null;

		public NetworkInfo()
		{
			tags = new HashSet<string>();
			children = new List<NetworkInfo>();
		}

		public override string ToString()
		{
			return HostName;
		}
	}
}
