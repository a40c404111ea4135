/*
 * Wraps the background service's VPN connection for the client UI. Connect builds ConnectOptions
 * from stored settings and credentials and passes them to the service. The connection's events
 * come back through this object's own events. The constructor's handler moves the state, traffic
 * and network-disabled subscriptions to each new IVpnConnection the service reports. On a
 * Disconnected state, HandleConnectionStateAsync chooses one of these: retry the same protocol,
 * fall back to the next protocol in multihopProtocols, install a driver, or show an error on the
 * UI dispatcher. The fallback list and connectionAttempts only make sense if retries go through
 * ConnectAsync with reconnection set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.ConnectionEvents;
using App.Eventing;
using App.Logging;
using App.Logging.Levels;
using App.UiDispatch;
using App.Vpn;
using App.VpnClient;
using AppConfiguration;
using Core.Services;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Sentry;
using Calmedor.Configuration;
using Calmedor.Core;
using Calmedor.Core.Backend.Api;
using Calmedor.Localization;
using KillSwitchScripts;
using ResourceLoader;

namespace VpnClientCore
{
    /// <summary>
    /// Every member reaches the service, session and settings through GetAppContext, so nothing
    /// from the context is cached at construction.
    /// </summary>
    internal class VpnConnectionManager : LoggedServiceBase, IVpnClient
    {
        /// <summary>
        /// Candidate protocols for fallback, rebuilt by GetMultihopProtocols only on a
        /// non-reconnection Connect. HandleConnectionStateAsync removes the failing protocol and
        /// tries the first one left.
        /// </summary>
        private List<VpnProtocol> multihopProtocols;
        /// <summary>
        /// Set to 1 by a fresh ConnectAsync and incremented by each reconnection. It is reset to 0
        /// before a fallback, so the fallback call brings it back to 1.
        /// </summary>
        private int connectionAttempts;
        /// <summary>
        /// FastActive as last reported with a Connected state, and false for any other state. It
        /// lets a Connected event with a changed flag pass the duplicate filter.
        /// </summary>
        private bool fastActive;
        /// <summary>
        /// Changed only through SetAutoReconnect. While true, dialogs and driver installs are
        /// skipped, the multihop confirmation is not asked, and ConnectionFailed reports the
        /// failure instead of retrying.
        /// </summary>
        private bool isReconnecting;
        private string connectedServer;
        private string exitServer;
        /// <summary>
        /// Last state accepted from the service. Only Connection_ConnectionStateChanged updates it,
        /// and Disconnect reads it to skip redundant requests.
        /// </summary>
        private ConnectionState connectionState;
        /// <summary>
        /// Set when the connection reports the network disabled and cleared by SetFirewallEnabled.
        /// It keeps NetworkDisabled from being raised twice in one episode.
        /// </summary>
        private bool networkDisabled;
        private VpnProtocol currentProtocol;

        /// <summary>
        /// Follows the service's ".Connection" channel: each new channel's state, traffic and
        /// network-disabled events are passed on from this object.
        /// </summary>
        public VpnConnectionManager(App.Navigation.Context.IClientServices appContext) : base(appContext, nameof(VpnConnectionManager))
        {
            appContext.ServiceInterface.AddConnectionHandler(OnConnectionChanged);
        }

        /// <summary>
        /// These three properties go through GetAppContext on each access, so they follow whatever
        /// service, session and settings the context holds at the time of the call.
        /// </summary>
        private ILogService ServiceInterface
        {
            get { return GetAppContext().ServiceInterface; }
        }

        private IClientSession API
        {
            get { return GetAppContext().GetClientSession(); }
        }

        private IAppConfiguration AppSettings
        {
            get { return GetAppContext().AppSettings; }
        }

        #region IVpnClient
        /// <summary>
        /// Raised from Connection_ConnectionStateChanged, and only after the duplicate filter
        /// passes. SetFirewallEnabled also attaches a one-shot internal handler to it.
        /// </summary>
        public virtual event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;
        public event EventHandler<TrafficInfo> TrafficUpdated;

        /// <summary>
        /// These events are private and reached only through the Add/Remove methods below.
        /// AddDisconnectingHandler reaches NetworkDisabled, AddReconnectStateHandler reaches
        /// ReconnectStateChanged, and AddConnectingHandler reaches NoConnection.
        /// </summary>
        private event EventHandler NetworkDisabled;
        private event EventHandler<bool> ReconnectStateChanged;
        /// <summary>
        /// Raised by Connect when the stored password is empty; in that case nothing is sent to the
        /// service.
        /// </summary>
        private event EventHandler NoConnection;

        public void AddDisconnectingHandler(EventHandler handler)
        {
            NetworkDisabled += handler;
        }

        public void RemoveDisconnectingHandler(EventHandler handler)
        {
            NetworkDisabled -= handler;
        }

        public void AddReconnectStateHandler(EventHandler<bool> handler)
        {
            ReconnectStateChanged += handler;
        }

        public void RemoveReconnectStateHandler(EventHandler<bool> handler)
        {
            ReconnectStateChanged -= handler;
        }

        public void AddConnectingHandler(EventHandler handler)
        {
            NoConnection += handler;
        }

        public void RemoveConnectingHandler(EventHandler handler)
        {
            NoConnection -= handler;
        }

        /// <summary>
        /// Reports the flag set by SetAutoReconnect; nothing else in this class changes it.
        /// </summary>
        public bool IsReconnecting()
        {
            return isReconnecting;
        }

        public void SetAutoReconnect(bool value)
        {
            isReconnecting = value;
        }

        public string GetConnectedServer()
        {
            return connectedServer;
        }

        private void SetConnectedServer(string value)
        {
            connectedServer = value;
        }

        /// <summary>
        /// Returns the exit hostname Connect stored, as given and not resolved. The reconnect paths
        /// pass it back as exitHostname so a retry keeps the same exit server.
        /// </summary>
        public string GetVpnIpAddress()
        {
            return exitServer;
        }

        private void SetExitServer(string value)
        {
            exitServer = value;
        }

        public ConnectionState GetConnectionState()
        {
            return connectionState;
        }

        private void SetCurrentState(ConnectionState value)
        {
            connectionState = value;
        }

        /// <summary>
        /// Returns the networkDisabled flag. It is true from the first NetworkDisabled event from
        /// the connection until SetFirewallEnabled clears it.
        /// </summary>
        public bool IsTunnelActive()
        {
            return networkDisabled;
        }

        private void SetNetworkDisabled(bool value)
        {
            networkDisabled = value;
        }

        public VpnProtocol GetProtocol()
        {
            return currentProtocol;
        }

        private void SetProtocol(VpnProtocol value)
        {
            currentProtocol = value;
        }

        /// <summary>
        /// Clears the network-disabled flag first so the next disabled episode raises
        /// NetworkDisabled again. When disabling, it asks the service to re-enable the network
        /// (failures are only logged) and raises ReconnectStateChanged with false. When enabling,
        /// it reconnects to the last server, exit server and protocol as a reconnection, which
        /// counts an attempt and keeps the fallback list.
        /// </summary>
        public void SetFirewallEnabled(bool enabled)
        {
            GetLogger().Debug(string.Format(StringResources.GetString(21822), enabled));
            SetNetworkDisabled(false);
            if (!enabled)
            {
                try
                {
                    ServiceInterface.Connection.EnableNetwork();
                }
                catch (Exception ex)
                {
                    GetLogger().Error(StringResources.GetString(21902), ex);
                }
                ReconnectStateChanged?.Invoke(this, false);
                return;
            }
            // Not awaited: the call returns once the task is queued, and Connect first sleeps 100
            // ms on the worker thread.
            ConnectAsync(GetConnectedServer(), GetVpnIpAddress(), GetProtocol(), true, 100);
            // Removing before adding means repeated calls leave a single subscription. That
            // handler removes itself on the first Connected state and then disables the kill
            // switch.
            ConnectionStateChanged -= ConnectManager_StateChanged;
            ConnectionStateChanged += ConnectManager_StateChanged;
        }

        /// <summary>
        /// Limits are set only when enabled and the server details carry HasTertiaryFlag; otherwise
        /// null is passed. The bandwidth value is scaled by 1024 twice after the cast to ulong, so
        /// 5 becomes 5,242,880.
        /// </summary>
        public void SetTrafficMonitorParameters(bool enable)
        {
            if (enable && GetAppContext().AppSettings.Settings.ServerDetails.HasTertiaryFlag)
            {
                var parameters = new TrafficMonitorParams();
                parameters.CurrentTrafficIn = (ulong)AppSettings.Settings.BandwidthStats.Bandwidth * 1024ul * 1024ul;
                parameters.Interval = 30000;
                ServiceInterface.GetConfiguration().SetTrafficMonitorParams(parameters);
                return;
            }
            ServiceInterface.GetConfiguration().SetTrafficMonitorParams(null);
        }

        /// <summary>
        /// Undefined comes first and stands for the automatic choice. Sstp is offered only on
        /// Windows 8 or later. GetMultihopProtocols filters fallback candidates against this list.
        /// </summary>
        public virtual IEnumerable<VpnProtocol> GetAvailableProtocols()
        {
            yield return VpnProtocol.Undefined;
            yield return VpnProtocol.IKEv2;
            yield return VpnProtocol.WireGuard;
            yield return VpnProtocol.OpenVpn;
            yield return VpnProtocol.SoftEther;
            if (OSVersionHelper.IsWindows8OrGreater)
                yield return VpnProtocol.Sstp;
        }

        /// <summary>
        /// The attempt counter is updated on the calling thread before the work is queued. A fresh
        /// call sets it to 1 and each reconnection adds one. The result is false only if Connect
        /// throws, for example when OpenVPN or SoftEther configuration is missing or a DNS entry
        /// fails to parse. The no-password early return still yields true.
        /// </summary>
        public async Task<bool> ConnectAsync(string hostname, string exitHostname, VpnProtocol protocol, bool reconnection = false, int waitTimeout = 0, int? softEtherUiHelperProcessId = null)
        {
            if (reconnection)
                connectionAttempts++;
            else
                connectionAttempts = 1;

            return await Task.Run(() =>
            {
                try
                {
                    Connect(hostname, exitHostname, protocol, reconnection, waitTimeout, softEtherUiHelperProcessId);
                    return true;
                }
                catch (Exception ex)
                {
                    GetLogger().Error(StringResources.GetString(33002), ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Form the host name and initiate the connection
        /// </summary>
        public void Connect(string hostname, string exitHostname, VpnProtocol protocol, bool reconnection, int waitTimeout, int? softEtherUiHelperProcessId = null)
        {
            // This sleep runs on the thread-pool thread started by ConnectAsync. The reconnect and
            // fallback paths pass 100 or 200 ms.
            if (waitTimeout > 0) 
                System.Threading.Thread.Sleep(waitTimeout);

            Settings settings = AppSettings.Settings;

            bool autoProtocol = false;
            bool? preferTcp = null;
            // Undefined protocol means automatic mode. The protocol name from the default location
            // is parsed case-insensitively, and IKEv2 is used if it does not parse; for example
            // "openvpn" gives OpenVpn. Only in this mode is preferTcp taken from the location, and
            // it then overrides the per-protocol transport settings below.
            if (protocol == VpnProtocol.Undefined || string.IsNullOrEmpty(hostname))
            {
                if (protocol == VpnProtocol.Undefined)
                {
                    autoProtocol = true;
                    if (!Enum.TryParse(settings.ServerDetails.DefaultLocation.Protocol, true, out protocol))
                    {
                        protocol = VpnProtocol.IKEv2;
                    }
                    preferTcp = settings.ServerDetails.DefaultLocation.Tcp;
                }

                if (string.IsNullOrEmpty(hostname))
                {
                    // BestPing takes the current network only when its ping is known and under
                    // 100. For example, a ping of 140 leaves the hostname empty. NearestLocation
                    // takes the previous network's host when one exists.
                    switch(GetAppContext().AppSettings.Settings.BestLocationMode)
                    {
                        case BestLocationMode.BestPing:

                            NetworkInfo n = GetAppContext().ServersPinging.GetCurrentNetwork();
                            if (n != null && n.Ping != null && n.Ping < 100)
                            {
                                hostname = n.HostName;
                            }

                            break;

                        case BestLocationMode.NearestLocation:

                            if (GetAppContext().ServersPinging.GetPreviousNetwork() != null) 
                                hostname = GetAppContext().ServersPinging.GetPreviousNetwork().HostName;

                            break;
                    }
                    // Any other mode, or either mode finding nothing, falls back to the default
                    // location's hostname.
                    if (string.IsNullOrEmpty(hostname))
                        hostname = settings.ServerDetails.DefaultLocation.Hostname;
                }
            }

            // Stored before connecting so the retry, fallback and driver-install paths can
            // reconnect through the getters, and so ReportConnectionFailure can report them.
            SetConnectedServer(hostname);
            SetExitServer(exitHostname);
            SetProtocol(protocol);

            bool multihopEnabled;
            // The fallback list is rebuilt only on a fresh connection. Reconnections keep the list
            // along with its earlier removals, so fallback moves forward instead of starting over.
            if (!reconnection)
            {
                this.multihopProtocols = GetMultihopProtocols(protocol, out multihopEnabled);
                var multihopString = String.Join(",", this.multihopProtocols.Select(x => x.ToString()));

                GetLogger().Debug($"Connecting to: {hostname}" +
                        $"{(string.IsNullOrEmpty(exitHostname) ? String.Empty : $", exit server: {exitHostname}")}" +
                        $"{(autoProtocol ? ", protocol = AUTO" : "")}" +
                        $", protocol = {protocol}, waitTimeout = {waitTimeout}, MULTIHOP: {multihopString}, MULTIHOP_ACTIVATED = {multihopEnabled}");
            }
            else
            {
                GetLogger().Debug($"Connecting to: {hostname}" +
                    $"{(string.IsNullOrEmpty(exitHostname) ? String.Empty : $", exit server: {exitHostname}")}" +
                    $", protocol = {protocol}, waitTimeout = {waitTimeout}");
            }

            // Credentials come from the config store on every call, so a token saved by
            // Connection_ConnectionStateChanged is picked up by the next attempt.
            ConnectOptions options = new ConnectOptions()
            {
                Protocol = protocol,
                Server = hostname,
                ExitServer = exitHostname,
                Username = settings.Username,
                Password = AppSettings.GetConfigStore().ReadUsername(),
                ServerIpVersion = settings.ServerIpVersion,
                AccessToken = AppSettings.GetConfigStore().ReadStoredPassword()
            };
            // Returns before contacting the service. It logs a warning, queues an error entry, and
            // raises NoConnection so subscribers learn no attempt was made.
            if (string.IsNullOrEmpty(options.Password))
            {
                GetLogger().Warn("NO PASSWORD PROVIDED!");

                SentryLogger.Me.EnqueueLogEntry(new LogEntry()
                {
                    Level = LogLevel.Error,
                    Message = "UserSettings.Password is empty, probably password was corrupted after windows issues."
                }, null);

                this.NoConnection?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Custom DNS is applied only when both the IPv4 and IPv6 lists are non-empty and
            // contain no nulls. IPAddress.Parse throws on a malformed entry, and ConnectAsync
            // turns that into a logged false.
            if (settings.UseCustomDns && !settings.DnsAddresses.IsEmptyOrWithNulls() && !settings.DnsAddressesV6.IsEmptyOrWithNulls())
            {
                options.DnsAddresses = settings.DnsAddresses.Select(System.Net.IPAddress.Parse).ToArray();
                options.DnsAddressesV6 = settings.DnsAddressesV6.Select(System.Net.IPAddress.Parse).ToArray();
            }

            switch (protocol)
            {
                // OpenVPN needs the downloaded VPN settings; without them this throws.
                case VpnProtocol.OpenVpn:
                    var configuration = API.GetVpnSettings();
                    if (configuration == null)
                        throw new Exception("OpenVpn configuration is not downloaded, can't establish connection");
                    var openVpnSettings = settings.OpenVpnSettings;
                    // A saved port outside the server's range is replaced by the minimum in the
                    // settings object itself. With range 1000–2000 and port 80, the port becomes
                    // 1000. Nothing is saved here.
                    if (openVpnSettings.Port < configuration.Options.Port.Min || openVpnSettings.Port > configuration.Options.Port.Max)
                    {
                        GetLogger().Debug($"Invalid openvpn port: {openVpnSettings.Port}. Restoring to min one: {configuration.Options.Port.Min}");
                        openVpnSettings.Port = configuration.Options.Port.Min;
                    }
                    // preferTcp true selects Tcp, false selects Udp, and null keeps the user's
                    // choice. PortRange spans the server's whole range for random ports; otherwise
                    // it is the single saved port, given as both ends.
                    options.OpenVpnConfiguration = new OpenVpnConfiguration()
                    {
                        Adapter = openVpnSettings.Adapter,
                        Protocol = preferTcp.HasValue ? (preferTcp.Value ? OpenVpnProtocol.Tcp : OpenVpnProtocol.Udp) : openVpnSettings.Protocol,
                        ChooseRandomPort = openVpnSettings.ChooseRandomPort,
                        Configuration = configuration.Template,
                        PortRange = openVpnSettings.ChooseRandomPort
                            ? new Tuple<int, int>(configuration.Options.Port.Min, configuration.Options.Port.Max)
                            : new Tuple<int, int>(openVpnSettings.Port, openVpnSettings.Port)
                    };
                    break;

                // SoftEther needs the downloaded license info for the server certificate; without
                // it this throws.
                case VpnProtocol.SoftEther:
                    var seConfiguration = API.GetLicenseInfo();
                    if (seConfiguration == null)
                        throw new Exception("Soft-Ether configuration is not downloaded, can't establish connection");
                    var managementSettingsEncrypted = AppSettings.GetConfigStore().LoadCredentials();
                    // The credentials' Realm serves as the management password. The first time it
                    // is empty, a random GUID in 32-hex-digit form is generated, protected and
                    // saved, so later connects reuse the same value.
                    if (string.IsNullOrEmpty(managementSettingsEncrypted.Realm))
                    {
                        managementSettingsEncrypted.Realm = Guid.NewGuid().ToString("N");
                        AppSettings.GetConfigStore().Protect(managementSettingsEncrypted);
                        AppSettings.Save();
                    }
                    // UiHelperProcessId is non-null only when InstallSoftEtherDriverAsync passes
                    // the started process's Id. In automatic mode, preferTcp decides
                    // DisableUdpAcceleration, so TCP preference turns UDP acceleration off.
                    options.SoftEtherVpnConfiguration = new SoftEtherVpnConfiguration()
                    {
                        UiHelperProcessId = softEtherUiHelperProcessId,
                        MaxConnection = settings.SoftEtherVpnSettings.MaxConnection,
                        AdditionalConnectionInterval = settings.SoftEtherVpnSettings.AdditionalConnectionInterval,
                        HalfConnection = settings.SoftEtherVpnSettings.HalfConnection,
                        DisableUdpAcceleration = preferTcp ?? settings.SoftEtherVpnSettings.DisableUdpAcceleration,
                        ManagementPassword = managementSettingsEncrypted.Realm,
                        ServerCertificate = seConfiguration.ServerCert
                    };
                    break;

                // IKEv2 always gets the stealth setting. The two custom ports are copied only when
                // UseCustomPorts is on, and are otherwise left as the configuration object's
                // defaults. Other protocols get no protocol-specific configuration.
                case VpnProtocol.IKEv2:
                    options.IKEv2Configuration = new IKEv2Configuration()
                    {
                        DisableStealthMode = settings.IKEv2Settings.DisableStealthMode
                    };
                    if (settings.IKEv2Settings.UseCustomPorts)
                    {
                        options.IKEv2Configuration.IKE_SA_Port = settings.IKEv2Settings.IKE_SA_Port;
                        options.IKEv2Configuration.IPSec_SA_Port = settings.IKEv2Settings.IPSec_SA_Port;
                    }
                    break;
            }

            // Traffic limits are pushed to the service before every connect, including retries and
            // fallbacks.
            SetTrafficMonitorParameters(true);
            ServiceInterface.Connection.Connect(options);
        }

        /// <summary>
        /// Uses the cached state. Disconnected or Disconnecting only logs a warning, and service
        /// errors are logged, not thrown. The hard flag is passed through to the service unchanged.
        /// </summary>
        public void Disconnect(bool hard)
        {
            var state = GetConnectionState();
            if (state == ConnectionState.Disconnected || state == ConnectionState.Disconnecting)
            {
                GetLogger().Warn($"Disconnection requested when service in {state}");
                return;
            }

            GetLogger().Debug("Disconnection requested, current service state is " + state);

            try
            {
                ServiceInterface.Connection.Disconnect(hard);
            }
            catch (Exception ex)
            {
                GetLogger().Error("Disconnect error", ex);
            }
        }

        public async Task DisconnectAsync(bool hard)
        {
            await Task.Run(() => Disconnect(hard));
        }

        /// <summary>
        /// True only when the service reports an existing RAS connection. A failed check is logged
        /// and counts as false.
        /// </summary>
        public bool IsNetworkBlocked()
        {
            try
            {
                if (ServiceInterface.Connection.CheckForExistingRasConnections())
                    return true;
            }
            catch (Exception ex)
            {
                GetLogger().Error("Error checking for any RAS connection", ex);
            }
            return false;
        }

        #endregion

        #region Private methods
        /// <summary>
        /// The pair holds the old connection first and the new one second. Handlers come off the
        /// old connection before going on the new one, so a replaced connection no longer reaches
        /// this object. Method groups are used on both sides so the -= matches the earlier +=.
        /// </summary>
        private void OnConnectionChanged(object sender, ValuePairEventArgs<IVpnConnection> e)
        {
            if (e.GetFirst() != null)
            {
                e.GetFirst().NetworkDisabled -= ConnectManager_NetworkDisabled;
                e.GetFirst().TrafficUpdated -= ConnectManager_TrafficUpdated;
                e.GetFirst().ConnectionStateChanged -= Connection_ConnectionStateChanged;
            }
            if (e.GetSecond() != null)
            {
                // The new connection is told to prepare its RAS phone book before its events are
                // hooked up.
                e.GetSecond().PrepareRasBook(false);
                e.GetSecond().NetworkDisabled += ConnectManager_NetworkDisabled;
                e.GetSecond().TrafficUpdated += ConnectManager_TrafficUpdated;
                e.GetSecond().ConnectionStateChanged += Connection_ConnectionStateChanged;
            }
        }

        private void ConnectManager_TrafficUpdated(object sender, TrafficInfo e)
        {
            TrafficUpdated?.Invoke(this, e);
        }

        /// <summary>
        /// Once the flag is set, later disabled events are ignored until SetFirewallEnabled clears
        /// it, so subscribers see one NetworkDisabled per episode.
        /// </summary>
        private void ConnectManager_NetworkDisabled(object sender, EventArgs e)
        {
            if (IsTunnelActive())
                return;
            SetNetworkDisabled(true);
            NetworkDisabled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A null token means no change. An empty token clears the stored value (null is stored),
        /// and any other token replaces it. The settings are saved before the duplicate check, so a
        /// token is kept even when the state is unchanged.
        /// </summary>
        private async void Connection_ConnectionStateChanged(object sender, ConnectionStateChanged e)
        {
            if (e.AccessToken != null)
            {
                GetLogger().Debug(e.AccessToken == string.Empty
                    ? "0 token, cleaning LastAccessToken"
                    : "Updated saved token");
                AppSettings.GetConfigStore().StorePassword(e.AccessToken == string.Empty ? null : e.AccessToken);
                AppSettings.Save();
            }

            // Drops repeats of the current state. The exception is Connected with a changed
            // FastActive: Connecting followed by Connecting is dropped, but Connected(fast false)
            // followed by Connected(fast true) passes.
            if (GetConnectionState() == e.State && (e.State != ConnectionState.Connected || e.FastActive == fastActive))
                return;

            // The old state is captured before the update so HandleConnectionStateAsync can tell a
            // failed attempt (Connecting to Disconnected) from a drop after connecting.
            ConnectionState oldState = GetConnectionState();
            GetLogger().Debug(string.Format(StringResources.GetString(32366), GetConnectionState(), e.State, e.ForceMode));
            SetCurrentState(e.State);
            fastActive = e.State == ConnectionState.Connected && e.FastActive;

            var handler = ConnectionStateChanged;
            if (handler != null)
            {
                var args = new ConnectionStateEventArgs();
                args.SetState(e.State);
                args.FastActive = fastActive;
                // The reconnecting flag seen by subscribers comes from the service's external
                // adapter watcher, not from isReconnecting.
                args.SetReconnecting(e.ExternAdapterWatcherRunning);
                args.SetDisconnectReason(e.DisconnectReason);
                handler.Invoke(this, args);
            }

            // A disconnect is handled by its reason. A Connected state with an explicit
            // MultihopActive of false, when not reconnecting, asks the user on the UI dispatcher
            // whether to stay connected.
            if (e.State == ConnectionState.Disconnected)
            {
                await HandleConnectionStateAsync(e, oldState);
            }
            else if (e.State == ConnectionState.Connected && e.MultihopActive == false && !IsReconnecting())
            {
                await DispatcherProvider.Current.Invoke<Task>(ConfirmMultihopDisconnectAsync);
            }
        }

        /// <summary>
        /// One-shot handler: it ignores states until the first Connected, then unsubscribes itself
        /// and disables the kill switch through the script runner.
        /// </summary>
        private void ConnectManager_StateChanged(object sender, ConnectionStateEventArgs e)
        {
            if (e.GetState() != ConnectionState.Connected)
                return;
            this.ConnectionStateChanged -= ConnectManager_StateChanged;
            ScriptRunner.DisableKillSwitch(AppSettings);
        }

        /// <summary>
        /// Returns after logging when the service gave no reason. Reasons not listed below are
        /// ignored.
        /// </summary>
        private async Task HandleConnectionStateAsync(ConnectionStateChanged state, ConnectionState oldCurrentState)
        {
            GetLogger().Warn(string.Format(StringResources.GetString(32452), state.DisconnectReason));
            if (!state.DisconnectReason.HasValue)
                return;

            switch (state.DisconnectReason.Value)
            {
                case DisconnectReason.Unknown:
                    // Unknown reasons fall back only when fallback is enabled and the attempt
                    // failed while Connecting. The current protocol is removed and the first one
                    // left is tried after 200 ms; an empty list only logs a warning.
                    if (!AppSettings.Settings.UseFallback || oldCurrentState != ConnectionState.Connecting || state.State != ConnectionState.Disconnected)
                        break;
                    this.multihopProtocols.Remove(GetProtocol());
                    if (this.multihopProtocols.Count == 0)
                    {
                        GetLogger().Warn(StringResources.GetString(32908));
                        break;
                    }
                    VpnProtocol nextProtocol = this.multihopProtocols[0];
                    GetLogger().Debug(string.Format(StringResources.GetString(32944), nextProtocol));
                    await ConnectAsync(GetConnectedServer(), GetVpnIpAddress(), nextProtocol, true, 200);
                    break;

                case DisconnectReason.ConnectionFailed:
                    // On the first attempt, this asks the account data loader to refresh and
                    // blocks this thread until it reports a reason other than ReachingApi.
                    // Subscribing before SetConnectionState ensures the reason is not missed. Any
                    // reason other than None is treated as an account problem: the authorization
                    // dialog is shown and no retry follows.
                    if (connectionAttempts == 1)
                    {
                        var noDataReason = NoDataReason.None;
                        var noDataEvent = new ManualResetEventSlim();
                        EventHandler<NoDataReason> onNoData = (sender, reason) =>
                        {
                            if (reason != NoDataReason.ReachingApi)
                            {
                                noDataReason = reason;
                                noDataEvent.Set();
                            }
                        };
                        GetAppContext().AccountDataLoader.NoDataReasonRaised += onNoData;
                        GetAppContext().AccountDataLoader.SetConnectionState(true, false, 0);
                        noDataEvent.Wait();
                        GetAppContext().AccountDataLoader.NoDataReasonRaised -= onNoData;
                        if (noDataReason != NoDataReason.None)
                        {
                            ShowAuthorizationFailed();
                            break;
                        }
                    }

                    // A failure while reconnecting, or one that did not come from Connecting, is
                    // reported and ends with the authorization dialog. That dialog itself is
                    // skipped while reconnecting.
                    if (IsReconnecting() || oldCurrentState != ConnectionState.Connecting || state.State != ConnectionState.Disconnected)
                    {
                        ReportConnectionFailure();
                        ShowAuthorizationFailed();
                        break;
                    }

                    // The first attempt retries the same protocol once. The retry raises the
                    // counter to 2, so a second failure goes on to fallback.
                    if (connectionAttempts <= 1)
                    {
                        await ConnectAsync(GetConnectedServer(), GetVpnIpAddress(), GetProtocol(), true, 200);
                        break;
                    }

                    ReportConnectionFailure();
                    // Without fallback enabled, the failure is final.
                    if (!AppSettings.Settings.UseFallback)
                    {
                        GetLogger().Warn(StringResources.GetString(32496));
                        ShowAuthorizationFailed();
                        break;
                    }

                    // Fallback removes the failed protocol and picks the first one left. Resetting
                    // the counter to 0 makes ConnectAsync raise it to 1, so the new protocol gets
                    // its own account check and single retry. For example, IKEv2 fails twice and
                    // the list [OpenVpn, WireGuard] becomes OpenVpn, with the count at 1.
                    this.multihopProtocols.Remove(GetProtocol());
                    if (this.multihopProtocols.Count == 0)
                    {
                        GetLogger().Warn(StringResources.GetString(32628));
                        ShowAuthorizationFailed();
                        break;
                    }

                    VpnProtocol fallbackProtocol = this.multihopProtocols[0];
                    GetLogger().Debug(string.Format(StringResources.GetString(32848), fallbackProtocol));
                    connectionAttempts = 0;
                    await ConnectAsync(GetConnectedServer(), GetVpnIpAddress(), fallbackProtocol, true, 200);
                    break;

                case DisconnectReason.VpnDriverNotInstalled:
                    await InstallVpnDriverAsync(state.Extra);
                    break;

                case DisconnectReason.SoftEtherDriverNotInstalled:
                    await InstallSoftEtherDriverAsync(state.Extra);
                    break;

                case DisconnectReason.SoftEtherConflictedInstallation:
                    ShowSoftEtherConflict();
                    break;

                // The client session is notified with this object as the source; nothing else
                // happens here.
                case DisconnectReason.AuthorizationError:
                    API.Notify(this);
                    break;

                case DisconnectReason.WireGuardApiError:
                    ShowWireGuardApiError();
                    break;
            }
        }

        /// <summary>
        /// Skipped while reconnecting. The extra text is JSON describing the installer command
        /// line. After the user confirms, the installer runs with the "runas" verb, which requests
        /// elevation, and this waits for it to exit. A launch error or a nonzero exit code shows an
        /// error box with the exception message. Success reconnects after 200 ms using the VpnType
        /// from settings rather than the current protocol.
        /// </summary>
        private async Task InstallVpnDriverAsync(string extra)
        {
            if (IsReconnecting())
                return;

            CommandLineParams commandLine = JsonHelper.DeserializeFromString<CommandLineParams>(extra);
            await DispatcherProvider.Current.Invoke<Task>(async () =>
            {
                if (GetAppContext().GetWindowDialogs().ShowMessageBoxDialog(ResourceNames.ConnectManager_VpnDriverInstallationRequiredText, ResourceNames.Common_Warning, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, true, ResourceNames.Common_Install, ResourceNames.Common_Cancel) != MessageBoxResult.Yes)
                {
                    return;
                }
                var processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = commandLine.FileName;
                processStartInfo.Arguments = commandLine.Args;
                processStartInfo.WorkingDirectory = commandLine.WorkingDirectory;
                processStartInfo.Verb = "runas";

                bool installed = false;
                try
                {
                    var process = Process.Start(processStartInfo);
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new Exception("ExitCode=" + process.ExitCode);
                    installed = true;
                }
                catch (Exception ex)
                {
                    GetAppContext().GetWindowDialogs().ShowMessageBox(
                        string.Format(ResourceNames.ConnectManager_VpnDriverInstallationError_TextFrmt.ToString(), ex.Message),
                        ResourceNames.Common_Error.ToString(), MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                if (!installed)
                    return;

                await ConnectAsync(GetConnectedServer(), GetVpnIpAddress(), GetAppContext().AppSettings.Settings.VpnType, true, 200);
            });
        }

        /// <summary>
        /// Skipped while reconnecting. Unlike the VPN driver path, this starts the installer
        /// without elevation or waiting, and only a null process counts as failure. The process Id
        /// goes into the reconnect, where Connect places it in
        /// SoftEtherVpnConfiguration.UiHelperProcessId.
        /// </summary>
        private async Task InstallSoftEtherDriverAsync(string extra)
        {
            if (IsReconnecting())
                return;

            CommandLineParams commandLine = JsonHelper.DeserializeFromString<CommandLineParams>(extra);
            await DispatcherProvider.Current.Invoke<Task>(async () =>
            {
                if (GetAppContext().GetWindowDialogs().ShowMessageBoxDialog(ResourceNames.ConnectManager_SoftEtherDriverInstallationRequiredText, ResourceNames.Common_Warning, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, true, ResourceNames.Common_Install, ResourceNames.Common_Cancel) != MessageBoxResult.Yes)
                {
                    return;
                }
                var processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = commandLine.FileName;
                processStartInfo.Arguments = commandLine.Args;
                processStartInfo.WorkingDirectory = commandLine.WorkingDirectory;
                var process = Process.Start(processStartInfo);
                if (process == null)
                {
                    GetAppContext().GetWindowDialogs().ShowMessageBox(ResourceNames.ConnectManager_SoftEtherDriverInstallationError_Text, ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                await ConnectAsync(GetConnectedServer(), GetVpnIpAddress(), VpnProtocol.SoftEther, true, 200, process.Id);
            });
        }

        /// <summary>
        /// Only a No result disconnects, and the disconnect is soft (hard = false). Any other
        /// result keeps the connection.
        /// </summary>
        private async Task ConfirmMultihopDisconnectAsync()
        {
            if (GetAppContext().GetWindowDialogs().ShowMessageBoxDialog(ResourceNames.NewMultihopVpn_NotEstablished, ResourceNames.Common_Warning, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, false, ResourceNames.Common_StayConnected, ResourceNames.UI_Tray_Disconnect) != MessageBoxResult.No)
            {
                return;
            }
            await DisconnectAsync(false);
        }

        /// <summary>
        /// A non-empty custom fallback list is copied in its order, minus the first occurrence of
        /// the current protocol, and marks multihop as true. Otherwise a fixed pair among IKEv2,
        /// OpenVpn and WireGuard is used, filtered by availability; for example, OpenVpn gives
        /// [IKEv2, WireGuard]. Any other protocol gives an empty list.
        /// </summary>
        private List<VpnProtocol> GetMultihopProtocols(VpnProtocol currentProtocol, out bool multihop)
        {
            Settings u = AppSettings.Settings;
            if (u.CustomFallback.Count > 0)
            {
                var _multihopProtocols = new List<VpnProtocol>(u.CustomFallback);

                _multihopProtocols.Remove(currentProtocol);
                multihop = true;

                return _multihopProtocols;
            }

            multihop = false;
            var rProtocols = new List<VpnProtocol>();
            var l = GetAvailableProtocols().ToList();

            // Adds a candidate only if GetAvailableProtocols offers it, so a subclass that narrows
            // that list also narrows fallback.
            Action<VpnProtocol> check = (p) =>
            {
                if (!l.Contains(p))
                    return;

                rProtocols.Add(p);
            };

            switch (currentProtocol)
            {
                case VpnProtocol.IKEv2:
                    {
                        check(VpnProtocol.OpenVpn);
                        check(VpnProtocol.WireGuard);
                        break;
                    }
                case VpnProtocol.OpenVpn:
                    {
                        check(VpnProtocol.IKEv2);
                        check(VpnProtocol.WireGuard);
                        break;
                    }
                case VpnProtocol.WireGuard:
                    {
                        check(VpnProtocol.IKEv2);
                        check(VpnProtocol.OpenVpn);
                        break;
                    }
            }
            return rProtocols;
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Queues an error message whose extras carry the server name and protocol stored by
        /// Connect. The message text and the extra keys come from resource strings.
        /// </summary>
        private void ReportConnectionFailure()
        {
            var message = new SentryMessage() { Level = LogLevel.Error };
            message.Message = StringResources.GetString(21952);
            message.Extra = new Dictionary<string, string>()
            {
                { StringResources.GetString(21996), GetConnectedServer() },
                { StringResources.GetString(22008), GetProtocol().ToString() }
            };
            SentryLogger.Me.EnqueueSentryMessage(message);
        }

        /// <summary>
        /// The Show methods do nothing while reconnecting and otherwise marshal their message box
        /// onto the UI dispatcher. The result of the authorization box is discarded.
        /// </summary>
        private void ShowAuthorizationFailed()
        {
            if (IsReconnecting())
                return;
            DispatcherProvider.Current.Invoke<MessageBoxResult>(ShowAuthorizationFailedBox);
        }

        private void ShowWireGuardApiError()
        {
            if (IsReconnecting())
                return;
            DispatcherProvider.Current.Invoke(new Action(ShowWireGuardApiErrorBox));
        }

        private void ShowSoftEtherConflict()
        {
            if (IsReconnecting())
                return;
            DispatcherProvider.Current.Invoke(new Action(ShowSoftEtherConflictBox));
        }

        /// <summary>
        /// Called only through the dispatcher from the Show methods, so it runs on the UI thread.
        /// </summary>
        private MessageBoxResult ShowAuthorizationFailedBox()
        {
            return GetAppContext().GetWindowDialogs().ShowMessageBox(
                ResourceNames.Authorization_Failed,
                ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void ShowWireGuardApiErrorBox()
        {
            GetAppContext().GetWindowDialogs().ShowMessageBox(
                ResourceNames.WireGuard_API_Error_Pin,
                ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void ShowSoftEtherConflictBox()
        {
            GetAppContext().GetWindowDialogs().ShowMessageBox(
                ResourceNames.ConnectManager_SoftEtherConflictedInstallation_Text,
                ResourceNames.Common_Warning, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
        #endregion
    }
}
