/*
 * Holds the application's user settings as a plain object whose properties carry Json.NET
 * JsonProperty names, so it can be written to JSON and read back under those keys. The constructor
 * fills in defaults, including empty collections and fresh sub-settings objects. When Json.NET
 * builds an instance it runs that constructor first, so a key missing from the JSON keeps its
 * default. Most properties are plain get/set pairs over private fields with no validation. Only
 * the UseColoredIcons setter notifies listeners, through the Changed event, whose accessors update
 * the shared handler field with a lock-free compare-and-swap loop.
 */
using System;
using System.Collections.Generic;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Newtonsoft.Json;
using KillSwitchSettings;
using SplitTunnelSettings;
using AutoConnectSettings;

namespace App.Branding
{
    /// <summary>
    /// JSON keys come from the JsonProperty attribute strings, not from the C# property names.
    /// Renaming a C# property leaves stored JSON readable, but changing an attribute string makes
    /// older files fall back to the constructor default for that value.
    /// </summary>
    internal class AppSettings
    {
        private bool useColoredIcons;

        /// <summary>
        /// Backing delegate list for Changed. It is null until the first handler is added, which is
        /// why the UseColoredIcons setter invokes it with the null-conditional operator.
        /// </summary>
        private EventHandler changed;

        private bool rememberLocation;

        private bool showAdvancedSettings;

        private bool showNotifications;

        private bool rateConnection;

        private bool autoStart;

        private bool connectAfterStart;

        private bool bindVpn;

        private bool avoidDnsLeaks;

        private bool limitConnectionToVpn;

        /// <summary>
        /// The constructor starts this as a zero-length array, so readers can enumerate it without
        /// a null check unless a setter or stored JSON later assigns null.
        /// </summary>
        private string[] killswitchWhitelist;

        private VpnProtocol vpnType;

        private string dns;

        private string dns2;

        private string dnsIPv6;

        private string dns2IPv6;

        private bool startMinimized;

        private string languageCodeTwoLetter;

        private bool reconnectIfConnectionDrops;

        /// <summary>
        /// Nothing checks the range of this value; any int, including zero or a negative number, is
        /// stored as given.
        /// </summary>
        private int mtu;

        private bool useCustomMtu;

        private bool useCustomDns;

        private bool useFallback;

        private bool allowSleepWhenVpnActive;

        private OpenVpnSettings openVpnSettings;

        private SoftEtherVpnSettings softEtherVpnSettings;

        private IKEv2Settings ikev2Settings;

        /// <summary>
        /// Because this is a set, adding the same protocol twice keeps only one entry.
        /// </summary>
        private HashSet<VpnProtocol> customFallback;

        private KillSwitch2 customScripts;

        private SplitTunnelRules splitTunneling;

        private AutoConnectOptions autoConnectSettings;

        private BestLocationMode bestLocationMode;

        private ServerIpVersionType serverIpVersion;

        private bool useFastProxy;

        /// <summary>
        /// This is a list, so it keeps insertion order and duplicate values, unlike the set above.
        /// </summary>
        private List<int> multihops;

        /// <summary>
        /// Like every property here except UseColoredIcons, this setter stores the value without
        /// raising Changed, so listeners hear nothing about changes made through it.
        /// </summary>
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
            set
            {
                // Assigning the current value again returns at once and raises nothing. For
                // example, setting true when the value is already true does nothing, while going
                // from false to true stores the value and fires Changed once.
                if (value == useColoredIcons)
                {
                    return;
                }
                // The field is written before the event fires, so a handler that reads
                // UseColoredIcons sees the new value.
                useColoredIcons = value;
                // Changed carries EventArgs.Empty, so handlers must read the property itself to
                // learn the new state.
                this.changed?.Invoke(this, EventArgs.Empty);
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
        /// The JSON key for AutoStart is the attribute string exactly as spelled here, so stored
        /// files must use that key for the value to load.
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

        /// <summary>
        /// The kill switch's "avoid DNS leaks" choice, which the service applies
        /// (ServiceSettings.AvoidDnsLeaks).
        /// </summary>
        [JsonProperty("AvoidDnsLeaks")]
        public bool AvoidDnsLeaks
        {
            get
            {
                return avoidDnsLeaks;
            }
            set
            {
                avoidDnsLeaks = value;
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
        /// The four DNS strings map to the keys DnsPref, DnsAlt, DnsPrefV6 and DnsAltV6. They are
        /// stored as given, with no address parsing, and stay null until set, because the
        /// constructor does not assign them.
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

        /// <summary>
        /// Sub-settings objects are held by reference. The getter returns the live instance, so
        /// edits made through it change these settings directly, and assigning null replaces the
        /// constructor's instance.
        /// </summary>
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
        /// The getter hands out the live set rather than a copy, so callers that add or remove
        /// protocols change this object's state.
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
        public KillSwitch2 CustomScripts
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
        public SplitTunnelRules SplitTunneling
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
        public AutoConnectOptions AutoConnectSettings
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
        /// As with the set above, the list returned here is the stored instance itself.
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
        /// Custom accessors retry until their CompareExchange succeeds, so subscribes and
        /// unsubscribes running at the same time on different threads do not overwrite each other.
        /// </summary>
        public event EventHandler Changed
        {
            add
            {
                // Takes a snapshot of the current handler list; the loop works from this value.
                EventHandler eventHandler = changed;
                EventHandler eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    // Delegate.Combine builds a new list instead of changing the old one.
                    // Combining with a null list yields just the new handler.
                    EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
                    // CompareExchange stores value2 only if changed still equals the snapshot, and
                    // it returns what it found. If another thread replaced the field in between,
                    // the returned list differs, so the loop repeats and redoes the combine on the
                    // newer list.
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref changed, value2, eventHandler2);
                }
                while (eventHandler != eventHandler2);
            }
            remove
            {
                // This is the same loop as add, but it uses Delegate.Remove. Removing a handler
                // that was never added leaves the list unchanged, and removing the last handler
                // sets the field back to null.
                EventHandler eventHandler = changed;
                EventHandler eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref changed, value2, eventHandler2);
                }
                while (eventHandler != eventHandler2);
            }
        }

        /// <summary>
        /// Assigns defaults through the properties. None of these is UseColoredIcons and no handler
        /// can be attached yet, so no Changed event fires during construction.
        /// </summary>
        public AppSettings()
        {
            // Fields not assigned here keep C# defaults. UseColoredIcons, ShowAdvancedSettings,
            // ShowNotifications, ConnectAfterStart, AvoidDnsLeaks, StartMinimized, UseCustomMtu,
            // UseCustomDns and AllowSleepWhenVpnActive start false. The DNS strings and
            // LanguageCodeTwoLetter start null, and BestLocationMode starts at its zero value.
            RateConnection = true;
            ReconnectIfConnectionDrops = true;
            // Mtu gets 1400 while UseCustomMtu stays false; the two values are stored
            // independently of each other.
            Mtu = 1400;
            UseFallback = true;
            AutoStart = true;
            LimitConnectionToVpn = true;
            BindVpn = true;
            // VpnType starts as VpnProtocol.Null rather than as any concrete protocol.
            VpnType = VpnProtocol.Null;
            KillswitchWhitelist = new string[0];
            RememberLocation = true;
            // Each sub-settings object and collection gets its own new instance, so two
            // AppSettings objects share none of them unless a setter assigns the same one to both.
            OpenVpnSettings = new OpenVpnSettings();
            SoftEtherVpnSettings = new SoftEtherVpnSettings();
            IKEv2Settings = new IKEv2Settings();
            CustomFallback = new HashSet<VpnProtocol>();
            CustomScripts = new KillSwitch2();
            SplitTunneling = new SplitTunnelRules();
            AutoConnectSettings = new AutoConnectOptions();
            // ServerIpVersion is set explicitly to Unspecified. UseFastProxy is also assigned
            // false, which matches the field's default value.
            ServerIpVersion = ServerIpVersionType.Unspecified;
            UseFastProxy = false;
            Multihops = new List<int>();
        }
    }
}
