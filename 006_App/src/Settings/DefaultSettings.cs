/*
 * Holds the application's default settings as one object that Newtonsoft.Json reads and writes,
 * with each property tied to a fixed JSON key by its JsonProperty attribute. The key can differ
 * from the property name, as with Dns and "DnsPref". The constructor sets the defaults first.
 * Newtonsoft.Json calls that public parameterless constructor before it fills in the keys found in
 * the JSON, so any key missing from the stored data keeps its constructor default. UseColoredIcons
 * is the only property whose setter does more than store the value: it raises
 * UseColoredIconsChanged when the value actually changes.
 */
using System;
using System.Collections.Generic;
using AutoConnect;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Newtonsoft.Json;

namespace Settings
{
	internal class DefaultSettings
	{
		/// <summary>
		/// Backing fields for the serialized properties. The fields the constructor leaves unset
		/// start at their CLR defaults: false, null, or the enum value zero.
		/// </summary>
		private bool useColoredIcons;

		private bool rememberLocation;

		private bool showAdvancedSettings;

		private bool showNotifications;

		private bool rateConnection;

		private bool autoStart;

		private bool connectAfterStart;

		private bool bindVpn;

		private bool limitConnectionToVpn;

		private string[] killswitchWhitelist;

		private VpnProtocol vpnType;

		private string dns;

		private string dns2;

		private string dnsIPv6;

		private string dns2IPv6;

		private bool startMinimized;

		private string languageCodeTwoLetter;

		private bool reconnectIfConnectionDrops;

		private int mtu;

		private bool useCustomMtu;

		private bool useCustomDns;

		private bool useFallback;

		private bool allowSleepWhenVpnActive;

		private OpenVpnSettings openVpnSettings;

		private Calmedor.Configuration.SoftEtherVpnSettings softEtherVpnSettings;

		private IKEv2Settings ikev2Settings;

		private HashSet<VpnProtocol> customFallback;

		private KillSwitchState customScripts;

		private SplittunnelSettings splitTunneling;

		private AutoConnectSettings autoConnectSettings;

		private BestLocationMode bestLocationMode;

		private ServerIpVersionType serverIpVersion;

		private bool useFastProxy;

		private List<int> multihops;

		[JsonProperty("RememberLocation")]
		public bool RememberLocation
		{
			get
			{
				return rememberLocation;
			}
			set
			{
				rememberLocation = value;
			}
		}

		[JsonProperty("UseColoredIcons")]
		public bool UseColoredIcons
		{
			get
			{
				return useColoredIcons;
			}
			// Unlike the other setters, this one notifies listeners, and only on a real change.
			set
			{
				// Assigning the current value again returns early, so writing the same setting
				// twice raises no event.
				if (value != useColoredIcons)
				{
					// The field is updated before the event is raised, so handlers that read
					// UseColoredIcons see the new value. The null-conditional call does nothing
					// when no handler is attached.
					useColoredIcons = value;
					this.UseColoredIconsChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		[JsonProperty("ShowAdvancedSettings")]
		public bool ShowAdvancedSettings
		{
			get
			{
				return showAdvancedSettings;
			}
			set
			{
				showAdvancedSettings = value;
			}
		}

		[JsonProperty("ShowNotifications")]
		public bool ShowNotifications
		{
			get
			{
				return showNotifications;
			}
			set
			{
				showNotifications = value;
			}
		}

		[JsonProperty("RateConnection")]
		public bool RateConnection
		{
			get
			{
				return rateConnection;
			}
			set
			{
				rateConnection = value;
			}
		}

		/// <summary>
		/// The stored key is "AutosStart", not the property name. Reading and writing use the
		/// attribute string, so changing it would leave saved values unread, and AutoStart would
		/// fall back to the constructor's true.
		/// </summary>
		[JsonProperty("AutosStart")]
		public bool AutoStart
		{
			get
			{
				return autoStart;
			}
			set
			{
				autoStart = value;
			}
		}

		[JsonProperty("ConnectAfterStart")]
		public bool ConnectAfterStart
		{
			get
			{
				return connectAfterStart;
			}
			set
			{
				connectAfterStart = value;
			}
		}

		[JsonProperty("BindVpn")]
		public bool BindVpn
		{
			get
			{
				return bindVpn;
			}
			set
			{
				bindVpn = value;
			}
		}

		[JsonProperty("LimitConnectionToVpn")]
		public bool LimitConnectionToVpn
		{
			get
			{
				return limitConnectionToVpn;
			}
			set
			{
				limitConnectionToVpn = value;
			}
		}

		[JsonProperty("KillswitchWhitelist")]
		public string[] KillswitchWhitelist
		{
			get
			{
				return killswitchWhitelist;
			}
			set
			{
				killswitchWhitelist = value;
			}
		}

		[JsonProperty("VpnType")]
		public VpnProtocol VpnType
		{
			get
			{
				return vpnType;
			}
			set
			{
				vpnType = value;
			}
		}

		/// <summary>
		/// Dns, Dns2 and their IPv6 counterparts map to "DnsPref", "DnsAlt", "DnsPrefV6" and
		/// "DnsAltV6". None of them is set by the constructor, so each is null until it is assigned
		/// or read from JSON.
		/// </summary>
		[JsonProperty("DnsPref")]
		public string Dns
		{
			get
			{
				return dns;
			}
			set
			{
				dns = value;
			}
		}

		[JsonProperty("DnsAlt")]
		public string Dns2
		{
			get
			{
				return dns2;
			}
			set
			{
				dns2 = value;
			}
		}

		[JsonProperty("DnsPrefV6")]
		public string DnsIPv6
		{
			get
			{
				return dnsIPv6;
			}
			set
			{
				dnsIPv6 = value;
			}
		}

		[JsonProperty("DnsAltV6")]
		public string Dns2IPv6
		{
			get
			{
				return dns2IPv6;
			}
			set
			{
				dns2IPv6 = value;
			}
		}

		[JsonProperty("StartMinimized")]
		public bool StartMinimized
		{
			get
			{
				return startMinimized;
			}
			set
			{
				startMinimized = value;
			}
		}

		[JsonProperty("LanguageCodeTwoLetter")]
		public string LanguageCodeTwoLetter
		{
			get
			{
				return languageCodeTwoLetter;
			}
			set
			{
				languageCodeTwoLetter = value;
			}
		}

		[JsonProperty("ReconnectIfConnectionDrops")]
		public bool ReconnectIfConnectionDrops
		{
			get
			{
				return reconnectIfConnectionDrops;
			}
			set
			{
				reconnectIfConnectionDrops = value;
			}
		}

		/// <summary>
		/// The constructor sets this to 1400. UseCustomMtu is a separate flag that starts false.
		/// </summary>
		[JsonProperty("MTU")]
		public int Mtu
		{
			get
			{
				return mtu;
			}
			set
			{
				mtu = value;
			}
		}

		[JsonProperty("UseCustomMTU")]
		public bool UseCustomMtu
		{
			get
			{
				return useCustomMtu;
			}
			set
			{
				useCustomMtu = value;
			}
		}

		[JsonProperty("UseCustomDns")]
		public bool UseCustomDns
		{
			get
			{
				return useCustomDns;
			}
			set
			{
				useCustomDns = value;
			}
		}

		[JsonProperty("UseFallback")]
		public bool UseFallback
		{
			get
			{
				return useFallback;
			}
			set
			{
				useFallback = value;
			}
		}

		[JsonProperty("AllowSleepWhenVPNActive")]
		public bool AllowSleepWhenVpnActive
		{
			get
			{
				return allowSleepWhenVpnActive;
			}
			set
			{
				allowSleepWhenVpnActive = value;
			}
		}

		[JsonProperty("OpenVPNSettings")]
		public OpenVpnSettings OpenVpnSettings
		{
			get
			{
				return openVpnSettings;
			}
			set
			{
				openVpnSettings = value;
			}
		}

		[JsonProperty("SoftEtherVPNSettings")]
		public SoftEtherVpnSettings SoftEtherVpnSettings
		{
			get
			{
				return softEtherVpnSettings;
			}
			set
			{
				softEtherVpnSettings = value;
			}
		}

		[JsonProperty("IKEv2Settings")]
		public IKEv2Settings IKEv2Settings
		{
			get
			{
				return ikev2Settings;
			}
			set
			{
				ikev2Settings = value;
			}
		}

		/// <summary>
		/// As a HashSet, a protocol listed twice in the JSON array is kept only once.
		/// </summary>
		[JsonProperty("CustomFallback")]
		public HashSet<VpnProtocol> CustomFallback
		{
			get
			{
				return customFallback;
			}
			set
			{
				customFallback = value;
			}
		}

		[JsonProperty("CustomScripts")]
		public KillSwitchState CustomScripts
		{
			get
			{
				return customScripts;
			}
			set
			{
				customScripts = value;
			}
		}

		[JsonProperty("SplitTunneling")]
		public SplittunnelSettings SplitTunneling
		{
			get
			{
				return splitTunneling;
			}
			set
			{
				splitTunneling = value;
			}
		}

		[JsonProperty("AutoConnectSettings")]
		public AutoConnectSettings AutoConnectSettings
		{
			get
			{
				return autoConnectSettings;
			}
			set
			{
				autoConnectSettings = value;
			}
		}

		[JsonProperty("BestLocationMode")]
		public BestLocationMode BestLocationMode
		{
			get
			{
				return bestLocationMode;
			}
			set
			{
				bestLocationMode = value;
			}
		}

		[JsonProperty("ServerIpVersion")]
		public ServerIpVersionType ServerIpVersion
		{
			get
			{
				return serverIpVersion;
			}
			set
			{
				serverIpVersion = value;
			}
		}

		[JsonProperty("UseFastProxy")]
		public bool UseFastProxy
		{
			get
			{
				return useFastProxy;
			}
			set
			{
				useFastProxy = value;
			}
		}

		/// <summary>
		/// Newtonsoft.Json by default adds deserialized items to an existing list rather than
		/// replacing it. Because the constructor supplies an empty list, the result holds exactly
		/// the stored items.
		/// </summary>
		[JsonProperty("Multihops")]
		public List<int> Multihops
		{
			get
			{
				return multihops;
			}
			set
			{
				multihops = value;
			}
		}

		/// <summary>
		/// Raised only from the UseColoredIcons setter when the value differs from the stored one.
		/// </summary>
		public event EventHandler UseColoredIconsChanged;

		/// <summary>
		/// The constructor never assigns UseColoredIcons, so building the object raises no event.
		/// ShowAdvancedSettings, ShowNotifications, ConnectAfterStart, StartMinimized,
		/// UseCustomMtu, UseCustomDns and AllowSleepWhenVpnActive stay false. LanguageCodeTwoLetter
		/// and the DNS strings stay null, and BestLocationMode keeps enum value zero.
		/// </summary>
		public DefaultSettings()
		{
			RememberLocation = true;
			AutoStart = true;
			BindVpn = true;
			LimitConnectionToVpn = true;
			VpnType = VpnProtocol.Unknown;
			ReconnectIfConnectionDrops = true;
			Mtu = 1400;
			UseFallback = true;
			RateConnection = true;
			ServerIpVersion = ServerIpVersionType.v4;
			UseFastProxy = false;
			// Every nested settings object and collection is created here, so they are non-null
			// after construction. They become null only if the JSON holds an explicit null for
			// that key.
			OpenVpnSettings = new OpenVpnSettings();
			SoftEtherVpnSettings = new SoftEtherVpnSettings();
			IKEv2Settings = new IKEv2Settings();
			CustomFallback = new HashSet<VpnProtocol>();
			CustomScripts = new KillSwitchState();
			SplitTunneling = new SplittunnelSettings();
			// An empty array rather than null, so callers can enumerate the whitelist without a
			// null check.
			KillswitchWhitelist = new string[0];
			AutoConnectSettings = new AutoConnectSettings();
			Multihops = new List<int>();
		}
	}
}
