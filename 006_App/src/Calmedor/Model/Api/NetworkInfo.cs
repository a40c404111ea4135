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
		/// Tag checks are case-sensitive and need Tags set; a JSON object without "tags" leaves it
		/// null, and these getters then throw.
		/// </summary>
		[JsonIgnore]
		public bool IsNotProSlot => !tags.Contains("pro-slot");

		[JsonIgnore]
		public bool IsNotHidden => !tags.Contains("dedicated");

		[JsonIgnore]
		public bool IsVirtual => tags.Contains("virtual");

		[JsonIgnore]
		public bool HasSpecialTag => tags.Contains("streaming");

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

		public override string ToString()
		{
			return HostName;
		}
	}
}
