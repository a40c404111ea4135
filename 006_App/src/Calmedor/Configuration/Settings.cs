using System;
using System.Collections.Generic;
using System.Linq;
using App.Servers;
using Calmedor.Core.Backend.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calmedor.Configuration
{
	/// <summary>
	/// The user settings model the built code names: the preferences of App.Branding.AppSettings
	/// (saved under the same JSON keys) and the account and session values only this version keeps.
	/// The settings page edits a copy of the preferences and hands it back through CopyFrom.
	/// </summary>
	internal class Settings : App.Branding.AppSettings
	{
		private ServerDetails serverDetails = new ServerDetails();
		private EventHandler<ServerDetails> userInfoChanged;
		private EventHandler vpnTypeChanged;
		private EventHandler<App.Branding.AppSettings> settingsChanged;
		private EventHandler requireNewConnection;

		[JsonProperty("Version")]
		public string Version { get; set; }

		[JsonProperty("FirstRun")]
		public bool FirstRun { get; set; }

		[JsonProperty("IntroCompleted")]
		public bool IntroCompleted { get; set; }

		[JsonProperty("TrayMessageShown")]
		public bool TrayMessageShown { get; set; }

		/// <summary>The Lab tab shows a mark until it is opened.</summary>
		[JsonProperty("HasLabExclamation")]
		public bool HasLabExclamation { get; set; } = true;

		[JsonProperty("AccessToken")]
		public string AccessToken { get; set; }

		[JsonProperty("Username")]
		public string Username { get; set; }

		/// <summary>The stored account credentials, encrypted by SettingsProtection.SettingsProtector.</summary>
		[JsonProperty("ProtectedCredentials")]
		public string ProtectedCredentials { get; set; }

		[JsonProperty("Credentials")]
		public App.Credentials.Credentials2 Credentials { get; set; } = new App.Credentials.Credentials2();

		/// <summary>The account's flags, plan and links as last loaded; setting it tells AddUserInfoChanged's handlers.</summary>
		[JsonProperty("ServerDetails")]
		public ServerDetails ServerDetails
		{
			get { return serverDetails; }
			set
			{
				serverDetails = value;
				userInfoChanged?.Invoke(this, value);
			}
		}

		[JsonProperty("BandwidthStats")]
		public BandwidthStats BandwidthStats { get; set; } = new BandwidthStats();

		[JsonProperty("DisconnectOnExit")]
		public bool DisconnectOnExit { get; set; }

		[JsonProperty("SelectedServerId")]
		public int SelectedServerId { get; set; } = -1;

		[JsonProperty("SelectedServerDisplayName")]
		public string SelectedServerDisplayName { get; set; }

		[JsonProperty("CustomServer")]
		public NetworkInfo CustomServer { get; set; }

		[JsonProperty("Favorites")]
		public HashSet<int> Favorites { get; set; } = new HashSet<int>();

		[JsonProperty("MultihopFavorites")]
		public HashSet<int> MultihopFavorites { get; set; } = new HashSet<int>();

		[JsonProperty("DismissedMessages")]
		public HashSet<string> DismissedMessages { get; set; } = new HashSet<string>();

		/// <summary>Names of the API requests answered once since login; HttpApiClient lets the cache answer them again.</summary>
		[JsonProperty("CachedRequests")]
		public HashSet<string> CachedRequests { get; set; } = new HashSet<string>();

		[JsonIgnore]
		public string[] DnsAddresses => new[] { Dns, Dns2 };

		[JsonIgnore]
		public string[] DnsAddressesV6 => new[] { DnsIPv6, Dns2IPv6 };

		public event EventHandler AllowSleepWhenVpnActiveChanged;

		/// <summary>Tells the start-with-Windows choice when CopyFrom changes it.</summary>
		public event EventHandler<bool> AutoStartChanged;

		/// <summary>A copy of the preferences, to edit or to keep for a later CopyFrom.</summary>
		public App.Branding.AppSettings GetAppSettings()
		{
			return JsonConvert.DeserializeObject<App.Branding.AppSettings>(JsonConvert.SerializeObject(this));
		}

		/// <summary>
		/// Keeps the id in the favourites when isFavorite is true, drops it otherwise; a saved multihop
		/// route's id (its packed entry and exit) goes to the multihop favourites.
		/// </summary>
		public void SetFavorite(int id, bool isFavorite)
		{
			var favorites = Multihops.Contains(id) ? MultihopFavorites : Favorites;
			if (isFavorite)
				favorites.Add(id);
			else
				favorites.Remove(id);
		}

		/// <summary>
		/// Takes every preference of the edited copy; a changed protocol, sleep or start-with-Windows
		/// choice tells its listeners, and AddSettingsChanged's handlers hear of the new settings.
		/// </summary>
		public void CopyFrom(App.Branding.AppSettings preferences)
		{
			var vpnType = VpnType;
			var allowSleep = AllowSleepWhenVpnActive;
			var autoStart = AutoStart;
			JsonConvert.PopulateObject(JsonConvert.SerializeObject(preferences), this,
				new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
			if (vpnType != VpnType)
				vpnTypeChanged?.Invoke(this, EventArgs.Empty);
			if (allowSleep != AllowSleepWhenVpnActive)
				AllowSleepWhenVpnActiveChanged?.Invoke(this, EventArgs.Empty);
			if (autoStart != AutoStart)
				AutoStartChanged?.Invoke(this, AutoStart);
			Apply();
		}

		/// <summary>Tells AddSettingsChanged's handlers that the settings in force have changed.</summary>
		public void Apply()
		{
			settingsChanged?.Invoke(this, this);
		}

		/// <summary>True when every preference of the copy equals this one's.</summary>
		public bool IsSameAs(App.Branding.AppSettings preferences)
		{
			var mine = JObject.FromObject(this);
			return JObject.FromObject(preferences).Properties().All(p => JToken.DeepEquals(p.Value, mine[p.Name]));
		}

		/// <summary>Tells AddRequireNewConnection's handlers that settings a connection uses have changed.</summary>
		public void RaiseChanged()
		{
			requireNewConnection?.Invoke(this, EventArgs.Empty);
		}

		public void AddUserInfoChanged(EventHandler<ServerDetails> handler) { userInfoChanged += handler; }

		public void RemoveUserInfoChanged(EventHandler<ServerDetails> handler) { userInfoChanged -= handler; }

		public void AddVpnTypeChanged(EventHandler handler) { vpnTypeChanged += handler; }

		public void RemoveVpnTypeChanged(EventHandler handler) { vpnTypeChanged -= handler; }

		public void AddSettingsChanged(EventHandler<App.Branding.AppSettings> handler) { settingsChanged += handler; }

		public void AddRequireNewConnection(EventHandler handler) { requireNewConnection += handler; }

		public void RemoveRequireNewConnection(EventHandler handler) { requireNewConnection -= handler; }

		/// <summary>Checkout tracking state, appended to the checkout link (Shell2.WindowViewModelBase).</summary>
		[JsonProperty("SauState")]
		public string xSauState { get; set; }
	}
}
