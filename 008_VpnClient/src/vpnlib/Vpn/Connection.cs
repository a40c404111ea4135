/*
 * Connection runs one VPN session at a time. Connect picks a protocol-specific IVpnConnection and
 * stores a deferred dial action, and ConnectCore reports Connecting before running it. Reports
 * from the session and from this class pass through ApplyStateChange, which records the pending
 * state and a fresh Guid mark. RunStateChange then runs on a pool task and does the disconnect or
 * connect work: adapter hold, reconnect, DNS protection, traffic monitoring and adapter watching.
 * It publishes State and raises StateChanged only if no newer change was queued meanwhile. The
 * nested StateWorker holds a running flag, a cancellation source and a ready event; while it runs,
 * a Disconnected report becomes Connecting.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Security.Authentication;
using System.Threading.Tasks;
using Calmedor.ComLib;
using CommandLine.Exceptions;
using ConnectionEvents;
using ErrorMessages;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.VpnLib.Vpn.SoftEtherVpn;
using Calmedor.VpnLib.Vpn.Wireguard;
using NetworkAdapters;
using OpenVpnClient;
using SplitTunneling;
using TrafficMonitoring;
using Tunnel.Settings;
using VpnClient;
using VpnContext;
using VpnSettings;
using WireguardClient;

namespace Calmedor.VpnLib.Vpn
{
    public partial class Connection : IDisposable, IVpnEnvironment
    {
        /// <summary>
        /// Shared by every instance, and handed to the SoftEther, OpenVPN and WireGuard session
        /// objects that Connect creates.
        /// </summary>
        private static readonly Logger logger = new Logger(nameof(Connection), GetResourceString(1172));

        /// <summary>
        /// Backing field of VpnSession; it is written through that property so the state handler is
        /// attached and the old session disposed.
        /// </summary>
        private IVpnConnection vpnSession = null;

        /// <summary>
        /// Backing field of the TrafficMonitor property, whose setter swaps it atomically.
        /// </summary>
        private TrafficMonitor trafficMonitor = null;

        /// <summary>
        /// Set by Connect for the chosen protocol and run by ConnectCore; the delegate captures the
        /// options and credential of that call.
        /// </summary>
        private Action connectAction = null;

        /// <summary>
        /// Created in OnConnected for IKEv2 sessions only, and handed to StopAdapterWatcher on
        /// disconnect and dispose.
        /// </summary>
        private AdapterWatcher adapterWatcher = null;

        // We need a volatile barrier here
        private volatile bool adapterLostHandled = false;

        /// <summary>
        /// Created in the constructor with this instance as owner; its running flag changes how
        /// RunStateChange treats a Disconnected report.
        /// </summary>
        private readonly StateWorker stateWorker = null;

        /// <summary>
        /// Read once from the context in the constructor and used by BeginUpdateSoftEtherVpn.
        /// </summary>
        private readonly SoftEtherVpnUpdater softEtherClient = null;

        /// <summary>
        /// Set to true only after watcher.Start succeeds, and copied into each state report as
        /// ExternAdapterWatcherRunning.
        /// </summary>
        private bool adapterWatcherRunning = false;

        /// <summary>
        /// The latest requested state, written before its task starts. IsConnected reads this
        /// rather than State, so OnConnected's steps check whether Connected is still the newest
        /// request.
        /// </summary>
        private volatile ConnectionState pendingState = ConnectionState.Disconnected;

        /// <summary>
        /// The Guid of the newest queued change; RunStateChange publishes only when its own mark
        /// still matches this.
        /// </summary>
        private Guid pendingStateMark = Guid.Empty;

        /// <summary>
        /// Host name or address from the last Connect; RemoteAddress resolves it and TryReconnect
        /// receives it.
        /// </summary>
        private string server = null;

        /// <summary>
        /// Built from HideFirewall in the constructor; its status (Opening, Open, Closed) decides
        /// whether a drop blocks the network.
        /// </summary>
        private readonly VpnAdapter vpnAdapter;

        /// <summary>
        /// Source of configuration, adapters and firewall; every property below reads through it on
        /// each access.
        /// </summary>
        private readonly ServiceContext context;

        /// <summary>
        /// Cache for RemoteAddress; Connect resets it to null so a new server is resolved again, by
        /// DNS if it is a host name.
        /// </summary>
        private IPAddress remoteAddress;

        /// <summary>
        /// Current connection state
        /// </summary>
        public ConnectionState State { get; private set; }

        /// <summary>
        /// Raised on a pool thread from RunStateChange, after State has been updated.
        /// </summary>
        public event EventHandler<ConnectionStateChanged> StateChanged;

        /// <summary>
        /// Raised at the end of OnDisconnected when the network was left blocked;
        /// FinalizeDisconnection releases that block.
        /// </summary>
        public event EventHandler NetworkBlocked;

        /// <summary>
        /// Forwards each update of the current TrafficMonitor through OnTrafficUpdated.
        /// </summary>
        public event EventHandler<TrafficInfo> TrafficUpdated;

        /// <summary>
        /// Raised with the hash after softEtherClient.Update returns without an exception.
        /// </summary>
        public event EventHandler<string> SoftEtherVpnUpdated;

        /// <summary>The server of the current connect, resolved on first use.</summary>
        public IPAddress RemoteAddress => remoteAddress ?? (remoteAddress = IPAddress.TryParse(server, out var ip) ? ip : Dns.GetHostAddresses(server).First());

        public HideFirewall HideFirewall => context.HideFirewall;

        public Settings.NetworkAdapters NetworkAdapters => context.Configuration.NetworkAdapters;

        /// <summary>
        /// Read from the context on each access, while softEtherClient keeps the value read in the
        /// constructor.
        /// </summary>
        public SoftEtherVpnUpdater SoftEtherVpnUpdater => context.SoftEtherVpnUpdater;

        /// <summary>The VPN server's API that a WireGuard connect goes through.</summary>
        public VpnServerApi VpnApi { get; private set; }

        private Settings.Configuration Configuration => context.Configuration;

        #region Implementation

        /// <summary>
        /// Create a new connection object and initialize all ressources.
        /// </summary>
        public Connection()
            : this(ServiceContext.Instance)
        {
        }

        /// <summary>
        /// The public constructor passes ServiceContext.Instance here; State starts as
        /// Disconnected, and no session exists until Connect or CheckForExistingRASConnection sets
        /// one.
        /// </summary>
        internal Connection(ServiceContext context)
        {
            this.context = context;
            stateWorker = new StateWorker(this);

            softEtherClient = context.SoftEtherVpnUpdater;
            vpnAdapter = VpnAdapter.Create(context.HideFirewall);
            State = ConnectionState.Disconnected;
        }

        /// <summary>
        /// Connect to a vpn server using the specified connection options.
        /// </summary>
        /// <param name="options">The vpn connection options.</param>
        /// <param name="entryName">The name of the dial-up entry that should be used.</param>
        public void Connect(ConnectOptions options, string entryName)
        {
            // When this check is true, Connect returns without a state report or an exception.
            if (NetworkStatus.IsAdapterAvailable())
            {
                return;
            }

            // Only a Disconnected connection can dial; a Connect call while Connecting, Connected
            // or Disconnecting is ignored.
            if (State != ConnectionState.Disconnected)
            {
                return;
            }

            // One credential serves every protocol branch; WireGuard passes the raw username and
            // password to VpnApi instead.
            NetworkCredential credential = new NetworkCredential(options.Username, options.Password);
            server = options.Server;
            remoteAddress = null;
            // The client's safe DNS servers stay open through the kill switch while it prepares a connect.
            HideFirewall.DnsGuard = options.SafeDns;

            // VpnSession is replaced only after a branch has built a session, so an unknown
            // protocol throws while the current session stays attached.
            IVpnConnection session;

            if (VpnProtocolExtensions.IsRasProtocol(options.Protocol))
            {
                VpnConnection rasConnection = new VpnConnection(entryName, options.Protocol, options.Server, options.DnsAddresses, NetworkAdapters);

                // Each branch only captures how to dial; ConnectCore runs it after Connecting is
                // reported.
                // IKEv2 in stealth mode sends its key exchange and IPsec through the ports the client names.
                IKEv2Configuration ikev2 = options.IKEv2Configuration;
                connectAction = delegate
                {
                    // The diversion is set before the credentials are applied, so the named ports
                    // are in place before the dial; reading RemoteAddress here may do a DNS
                    // lookup.
                    if (options.Protocol == VpnProtocol.IKEv2 && ikev2 != null && !ikev2.DisableStealthMode)
                        HideFirewall.Diversion(RemoteAddress, (ushort)ikev2.IKE_SA_Port, (ushort)ikev2.IPSec_SA_Port);
                    rasConnection.ApplyCredentials(credential);
                };

                session = rasConnection;
            }
            else if (options.Protocol == VpnProtocol.SoftEther)
            {
                SoftEtherConnection softEtherConnection = new SoftEtherConnection(logger, this);

                connectAction = delegate
                {
                    // Options and Configuration.FirewallParams.Mode are read when the delegate
                    // runs inside ConnectCore, not when Connect builds it.
                    softEtherConnection.ConnectToServer(new TunnelSettings
                    {
                        VpnConfiguration = options.SoftEtherVpnConfiguration, Credentials = credential,
                        DnsServers = options.DnsAddresses, DnsServersV6 = options.DnsAddressesV6, SplitTunnelMode = Configuration.FirewallParams.Mode
                    });
                };

                session = softEtherConnection;
            }
            else if (options.Protocol == VpnProtocol.OpenVPN)
            {
                OpenVpnConnection openVpnConnection = new OpenVpnConnection(logger, this);

                connectAction = delegate
                {
                    // The server name goes in as ServerName, next to the configuration, credential
                    // and split-tunnel mode.
                    openVpnConnection.Connect(new VpnConnectionSettings
                    {
                        Configuration = options.OpenVpnConfiguration, ServerName = options.Server, Credential = credential,
                        DnsServers = options.DnsAddresses, IncludedRoutes = options.DnsAddressesV6, SplitTunnelMode = Configuration.FirewallParams.Mode
                    });
                };

                session = openVpnConnection;
            }
            else if (options.Protocol == VpnProtocol.WireGuard)
            {
                WireguardConnection wireguardConnection = new WireguardConnection(logger, this);
                // VpnApi stays public after Connect returns; the same options.Server value fills
                // both Hostname and Server.
                VpnApi = new VpnServerApi { Username = options.Username, Password = options.Password, Hostname = options.Server, Server = options.Server, AccessToken = options.AccessToken };
                // WireguardConnection takes these addresses as the tunnel's DNS servers.
                SplitTunnelConfig splitTunnel = new SplitTunnelConfig { TunnelMode = Configuration.FirewallParams.Mode, DnsAddresses = options.DnsAddresses, DnsAddressesV6 = options.DnsAddressesV6 };

                connectAction = delegate
                {
                    // The split-tunnel settings are built before the delegate, so only
                    // StartConnection runs after Connecting is reported.
                    wireguardConnection.StartConnection(splitTunnel);
                };

                session = wireguardConnection;
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(options), "Unknown protocol.");
            }

            // Assigning the session attaches OnSessionStateChanged before the dial, so the
            // session's first report is already handled.
            VpnSession = session;
            ConnectCore();
        }

        /// <summary>
        /// The setter ignores the same value, so reassigning the live session does not dispose it.
        /// Setting null unsubscribes and disposes the old one.
        /// </summary>
        private IVpnConnection VpnSession
        {
            get
            {
                return vpnSession;
            }

            set
            {
                if (value == vpnSession)
                {
                    return;
                }

                if (vpnSession != null)
                {
                    // The handler is removed before Dispose, so any report the old session raises
                    // from here on, including during disposal, is not handled.
                    vpnSession.RemoveStateChangedHandler(OnSessionStateChanged);
                    vpnSession.Dispose();
                }

                vpnSession = value;
                if (vpnSession != null)
                {
                    vpnSession.AddStateChangedHandler(OnSessionStateChanged);
                }
            }
        }

        private TrafficMonitor TrafficMonitor
        {
            get
            {
                return trafficMonitor;
            }

            set
            {
                // Setting null stops and disposes the old monitor; a new one is not subscribed
                // here, the caller adds its handler. The old one is taken in one step, since a
                // disconnect and the drop it causes both clear it.
                TrafficMonitor old = Interlocked.Exchange(ref trafficMonitor, value);
                // The old != value check keeps a reassignment of the same monitor from disposing
                // it.
                if (old != null && old != value)
                {
                    old.TrafficInfoUpdated -= OnTrafficUpdated;
                    old.Dispose();
                }
            }
        }

        private static string GetResourceString(int id)
        {
            return Resources.ResourceStrings.Get(id);
        }

        /// <summary>
        /// Routes this class's own reports through the same path as the session's.
        /// </summary>
        private void ReportState(ConnectionStateChanged stateChanged)
        {
            OnSessionStateChanged(this, stateChanged);
        }

        private void OnSessionStateChanged(object sender, ConnectionStateChanged stateChanged)
        {
            ApplyStateChange(stateChanged, false);
        }

        /// <summary>
        /// The duplicate check compares with the published State, not pendingState. For example,
        /// with State Connected, a second Connected report is logged and dropped. Each accepted
        /// change overwrites the mark, so any earlier task still running will not publish.
        /// </summary>
        private void ApplyStateChange(ConnectionStateChanged stateChanged, bool existingConnection)
        {
            if (State == stateChanged.State)
            {
                logger.Warn(GetResourceString(3088) + stateChanged.State);
                return;
            }

            pendingState = stateChanged.State;
            Guid stateMark = Guid.NewGuid();
            pendingStateMark = stateMark;

            // Fire-and-forget: tasks for successive changes may overlap, and the mark decides
            // which one publishes.
            Task.Factory.StartNew(() => RunStateChange(stateChanged, existingConnection, stateMark));
        }

        private void RunStateChange(ConnectionStateChanged stateChanged, bool existingConnection, Guid stateMark)
        {
            logger.Debug(string.Format(GetResourceString(18870), State, stateChanged.State));

            // While the worker runs and the adapter is not Opening, a Disconnected report is
            // rewritten as Connecting. The worker is signalled and OnDisconnected's teardown is
            // skipped, so a drop during a worker-driven reconnect shows up as Connecting.
            if (stateChanged.State == ConnectionState.Disconnected && stateWorker.IsRunning() &&
                vpnAdapter.GetStatus() != VpnSessionStates.AdapterStatus.Opening)
            {
                logger.Debug(GetResourceString(18944));
                stateChanged.State = ConnectionState.Connecting;
                stateWorker.SignalReady();
            }
            else
            {
                // Any other state, such as Disconnecting, runs no side effects here and is only
                // published.
                switch (stateChanged.State)
                {
                    case ConnectionState.Disconnected:
                        // State still holds the last published state, so OnDisconnected gets the
                        // state being left.
                        OnDisconnected(State);
                        break;

                    case ConnectionState.Connecting:
                        // The local bind address is turned off only on a fresh connect from
                        // Disconnected.
                        if (State == ConnectionState.Disconnected)
                        {
                            SetLocalBindAddress(false);
                        }

                        break;

                    case ConnectionState.Connected:
                        OnConnected(existingConnection);
                        break;
                }
            }

            stateChanged.ExternAdapterWatcherRunning = adapterWatcherRunning;

            // Side effects have already run; a stale change only skips publishing. For example, if
            // Connecting and then Disconnected are queued, a Connecting task that finishes after
            // the new mark was set is not published.
            if (stateMark != pendingStateMark)
            {
                logger.Debug(string.Format(GetResourceString(19154), stateChanged.State) + pendingState);
                return;
            }

            logger.Debug(string.Format(GetResourceString(19082), State, stateChanged.State));
            State = stateChanged.State;
            StateChanged?.Invoke(this, stateChanged);
        }

        /// <summary>
        /// Called with false when a connect starts and true afterwards; a failure is only logged.
        /// </summary>
        private static void SetLocalBindAddress(bool enable)
        {
            try
            {
                DiagnosticsWriter.SetAdapterEnabled(enable);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to set local bind address: " + ex.Message);
            }
        }

        /// <summary>
        /// A null watcher is a no-op. The handler is removed before Stop so a change raised while
        /// stopping is not handled.
        /// </summary>
        private void StopAdapterWatcher(AdapterWatcher watcher)
        {
            if (watcher == null)
            {
                return;
            }

            adapterWatcherRunning = false;
            watcher.RemoveChangedHandler(OnAdapterChanged);
            watcher.Stop();
        }

        /// <summary>
        /// previousState picks the path. From Connecting, the bind address is restored and the
        /// network blocked if the adapter is Opening. From Connected with
        /// ReconnectIfConnectionDrops, it reconnects, through TryReconnect when BindVpn is set.
        /// From Connected with only BindVpn, it blocks.
        /// </summary>
        private void OnDisconnected(ConnectionState previousState)
        {
            bool reconnect = false, blockNetwork = false;
            NetworkAdapter session = null;

            StopAdapterWatcher(adapterWatcher);

            if (previousState == ConnectionState.Connecting)
            {
                SetLocalBindAddress(true);

                if (vpnAdapter.GetStatus() == VpnSessionStates.AdapterStatus.Opening)
                {
                    blockNetwork = true;
                }
            }
            else if (previousState == ConnectionState.Connected)
            {
                if (Configuration.ReconnectIfConnectionDrops)
                {
                    logger.Warn(GetResourceString(3264));

                    if (!Configuration.BindVpn)
                    {
                        reconnect = true;
                    }
                    else
                    {
                        // Only SoftEther and OpenVPN pass the default adapter to TryReconnect; the
                        // other protocols pass null.
                        if (VpnSession.Protocol == VpnProtocol.SoftEther || VpnSession.Protocol == VpnProtocol.OpenVPN)
                        {
                            session = NetworkAdapters.Default;
                        }

                        if (vpnAdapter.TryReconnect(server, NetworkAdapters, session))
                        {
                            reconnect = true;
                        }
                        else
                        {
                            // A failed TryReconnect leaves no reconnect and blocks the network
                            // instead.
                            logger.Warn("Promise failed! waiting for watcher to catch up...");
                            blockNetwork = true;
                        }
                    }
                }
                else if (Configuration.BindVpn)
                {
                    logger.Info(GetResourceString(3428));
                    blockNetwork = true;
                }
            }

            if (blockNetwork)
            {
                // Blocking keeps an Open adapter as it is. Otherwise TryConnect is tried, and if
                // it fails the code falls back to BindToInterface with index 0u.
                if (vpnAdapter.GetStatus() != VpnSessionStates.AdapterStatus.Open &&
                    !vpnAdapter.TryConnect(NetworkAdapters, true))
                {
                    logger.Warn(GetResourceString(3550));
                    NetworkStatus.BindToInterface(HideFirewall, 0u);
                }
            }
            else
            {
                if (NetworkStatus.IsNetworkReady())
                {
                    logger.Debug(GetResourceString(3596));
                    // The ARP cache of the public external adapter is flushed only when the
                    // network reports ready, and only if that adapter is set.
                    Configuration.PublicExternAdapter?.FlushArpCache();
                }

                // When a reconnect follows, the adapter stays as it is for the retry.
                // Otherwise, held or not, closing it lifts what the connect set up (HideFirewall.VpnDisconnected).
                if (!reconnect)
                {
                    vpnAdapter.Close();
                }
            }

            if (reconnect)
            {
                // On reconnect the session, its adapters and the monitor are kept, and only the
                // worker is told to cancel.
                logger.Debug(GetResourceString(3654));
                stateWorker.Cancel();
            }
            else
            {
                // The hooks run on a pool task, so teardown goes on without waiting for them.
                Task.Factory.StartNew(ConnectionHooks.OnDisconnected);
                // Drops the session's adapters and its DNS protection request.
                NetworkAdapters.Clear();
                // Both setters dispose the old object; clearing the session also detaches its
                // state handler.
                TrafficMonitor = null;
                VpnSession = null;
            }

            if (blockNetwork)
            {
                // Raised after cleanup, so a listener can call FinalizeDisconnection to lift the
                // block.
                NetworkBlocked?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool ShouldAvoidDnsLeak()
        {
            // OpenVPN sessions are excluded from DNS leak protection even when AvoidDnsLeak is
            // set. VpnSession must be set when this runs.
            return Configuration.AvoidDnsLeak && VpnSession.Protocol != VpnProtocol.OpenVPN;
        }

        /// <summary>
        /// Runs on a pool task from OnConnected; a failure is logged and does not affect the
        /// connection state.
        /// </summary>
        private static void RunDnsGuard()
        {
            try
            {
                DnsGuard.Run();
            }
            catch (Exception ex)
            {
                logger.Error(GetResourceString(3714), ex);
            }
        }

        /// <summary>
        /// Reads pendingState, so a newer queued change makes this false partway through
        /// OnConnected and skips the remaining steps.
        /// </summary>
        private bool IsConnected()
        {
            return pendingState == ConnectionState.Connected;
        }

        /// <summary>
        /// Passed as a delegate to ProtectDns, which can call it again later.
        /// </summary>
        private bool IsNotConnected()
        {
            return !IsConnected();
        }

        /// <summary>
        /// workerIdle is taken before Stop, so it tells a fresh connect (true) from one the state
        /// worker drove (false). Hooks and DNS protection run only on a fresh connect, while MTU,
        /// the monitor and the ARP flush run for both.
        /// </summary>
        private void OnConnected(bool existingConnection)
        {
            bool workerIdle = !stateWorker.IsRunning();
            stateWorker.Stop();
            adapterLostHandled = false;

            // Any hold on the VPN adapter left from a drop or a failed connect is released now
            // that the tunnel is up.
            if (vpnAdapter.GetStatus() != VpnSessionStates.AdapterStatus.Closed)
            {
                vpnAdapter.Close();
            }

            if (IsConnected() && workerIdle)
            {
                Task.Factory.StartNew(() => ConnectionHooks.OnConnected(this));
            }

            if (IsConnected())
            {
                Task.Factory.StartNew(RunDnsGuard);
            }

            // Only IKEv2 sessions get an adapter watcher; OnAdapterChanged disconnects the session
            // when the adapter changes.
            if (VpnSession.Protocol == VpnProtocol.IKEv2 && IsConnected())
            {
                Settings.NetworkAdapters settings = NetworkAdapters;
                if (settings != null)
                {
                    AdapterWatcher watcher = new AdapterWatcher(settings);
                    watcher.AddChangedHandler(OnAdapterChanged);

                    try
                    {
                        logger.Debug(GetResourceString(3782) + settings.Name);
                        watcher.Start();
                        adapterWatcherRunning = true;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(GetResourceString(3842), ex);
                    }

                    // The watcher is stored even if Start threw, so StopAdapterWatcher still stops
                    // and unsubscribes it later.
                    adapterWatcher = watcher;
                }
            }

            // The default adapter is used below for MTU, traffic monitoring and the interface
            // index.
            NetworkAdapter session = NetworkAdapters.Default;
            if (Configuration.VpnAdapaterMtu.HasValue && IsConnected())
            {
                session.SetMtu(Configuration.VpnAdapaterMtu.Value);
            }

            if (IsConnected() && workerIdle)
            {
                NetworkAdapters.ProtectDns(ShouldAvoidDnsLeak(), IsNotConnected);
                logger.Info(GetResourceString(3944) + string.Join(GetResourceString(4008), NetworkAdapters.GetAdapterNames()));
                logger.Info(GetResourceString(4016) + string.Join(GetResourceString(4008), NetworkAdapters.GetAdapterAddresses()));
            }

            TrafficMonitorParams trafficParams = (TrafficMonitorParams)Configuration.TrafficMonitorParams;
            if (trafficParams != null && IsConnected())
            {
                // Start returns a new monitor; the setter disposes any previous one, and only then
                // is the handler attached.
                TrafficMonitor = TrafficMonitor.Start(session, trafficParams, out _);
                TrafficMonitor.TrafficInfoUpdated += OnTrafficUpdated;
            }

            if (!existingConnection)
            {
                // Skipped for an adopted connection, since its connect never turned the bind
                // address off.
                Task.Factory.StartNew(RestoreLocalBindAddressLater);
            }

            if (IsConnected())
            {
                Helpers.NetworkHelper.FlushArpCache();
            }

            // Only a fresh connect with both BindVpn and LimitConnectionToVpn checks the adapter.
            // If the adapter is not ready for the interface index and the protocol is neither
            // SoftEther nor OpenVPN, traffic is bound to that interface, with RemoteAddress passed
            // as well.
            if (Configuration.BindVpn && Configuration.LimitConnectionToVpn && !existingConnection && IsConnected())
            {
                uint adapterIndex = session.GetInterfaceIndex();
                if (!vpnAdapter.IsReady((int)adapterIndex, NetworkAdapters) &&
                    VpnSession.Protocol != VpnProtocol.SoftEther && VpnSession.Protocol != VpnProtocol.OpenVPN)
                {
                    logger.Warn(GetResourceString(4078));
                    NetworkStatus.BindToInterface(HideFirewall, adapterIndex, RemoteAddress);
                }
            }
        }

        /// <summary>
        /// Only the first change after each OnConnected is acted on; OnConnected resets the
        /// volatile flag. The session is disconnected with force, and its report then runs the
        /// usual OnDisconnected path.
        /// </summary>
        private void OnAdapterChanged(object sender, EventArgs e)
        {
            if (adapterLostHandled)
            {
                return;
            }

            adapterLostHandled = true;
            IVpnConnection session = VpnSession;
            if (session == null)
            {
                return;
            }

            logger.Debug(GetResourceString(4162));
            session.Disconnect(true);
        }

        private void OnTrafficUpdated(object sender, TrafficInfo info)
        {
            TrafficUpdated?.Invoke(this, info);
        }

        /// <summary>
        /// The worker is stopped before anything else. With no session, State is set directly to
        /// Disconnected and no StateChanged event is raised. With a session, the new state arrives
        /// later through its report.
        /// </summary>
        public void Disconnect(bool force)
        {
            stateWorker.Stop();

            if (State != ConnectionState.Disconnecting && State != ConnectionState.Disconnected)
            {
                IVpnConnection session = VpnSession;
                if (session == null)
                {
                    State = ConnectionState.Disconnected;
                }
                else
                {
                    session.Disconnect(force);
                }
            }

            // The monitor is cleared in every case, even when already Disconnected.
            TrafficMonitor = null;
        }

        /// <summary>
        /// Gives the network back after a drop that blocked it (NetworkBlocked): the hold on the VPN adapter
        /// and the kill switch's block are let go.
        /// </summary>
        public void FinalizeDisconnection()
        {
            // The adapter hold is released before the firewall is freed.
            vpnAdapter.Close();
            context.FreeFirewall();
        }

        /// <summary>
        /// Connecting is queued before the dial runs. ProtocolException, CommandLineException,
        /// AuthenticationException and ConnectTimeoutException are wrapped in a VpnConnectException
        /// with a matching reason, and the first two also get their details serialized into Extra.
        /// A VpnConnectException is rethrown as it is with reason ConnectFailed; any other
        /// exception keeps reason None. A Disconnected report is queued before anything is thrown.
        /// </summary>
        private void ConnectCore()
        {
            ReportState(new ConnectionStateChanged(ConnectionState.Connecting));
            try
            {
                connectAction();
            }
            catch (Exception ex)
            {
                DisconnectReason reason = DisconnectReason.None;
                string extra = null;
                VpnConnectException connectException = null;

                if (ex is ProtocolException)
                {
                    reason = DisconnectReason.ProtocolError;
                    extra = JsonHelper.SerializeToString(((ProtocolException)ex).GetErrorDetails());
                    connectException = new VpnConnectException(ex.Message, ex);
                }
                else if (ex is CommandLineException)
                {
                    reason = DisconnectReason.CommandLineError;
                    extra = JsonHelper.SerializeToString(((CommandLineException)ex).Parameters);
                    connectException = new VpnConnectException(ex.Message, ex);
                }
                else if (ex is AuthenticationException)
                {
                    reason = DisconnectReason.AuthenticationFailed;
                    connectException = new VpnConnectException(ex.Message, ex);
                }
                else if (ex is ConnectTimeoutException)
                {
                    reason = DisconnectReason.ConnectTimeout;
                    connectException = new VpnConnectException(ex.Message, ex);
                }
                else if (ex is VpnConnectException)
                {
                    reason = DisconnectReason.ConnectFailed;
                }

                ConnectionStateChanged stateChanged = new ConnectionStateChanged(ConnectionState.Disconnected)
                {
                    DisconnectReason = reason
                };
                stateChanged.Message = ex.Message;
                stateChanged.Extra = extra;

                ReportState(stateChanged);

                // The caller receives the wrapped exception; the original is kept as its inner
                // exception.
                if (connectException != null)
                {
                    throw connectException;
                }

                throw;
            }
        }

        /// <summary>
        /// Updates the DNS client addresses
        /// </summary>
        /// <param name="dnsAddresses">The DNS client addresses to set.</param>
        public void UpdateDns(IPAddress[] dnsAddresses)
        {
            // With no default adapter, the call does nothing.
            NetworkAdapter session = NetworkAdapters.Default;
            if (session == null)
            {
                return;
            }

            // Reserved addresses are checked before anything is applied. An empty array, or one
            // holding nulls, makes the adapter's current server addresses be set again.
            Helpers.NetworkHelper.RejectReservedAddresses(dnsAddresses);
            session.SetServerAddresses(!dnsAddresses.IsEmptyOrWithNulls()
                ? dnsAddresses.Select(ip => ip.ToString()).ToArray()
                : session.GetServerAddresses());
        }

        /// <summary>
        /// check if there is any dotras vpn connection alrady present in the PC.
        /// </summary>
        /// <param name="vpnEntryName">The name of the dotras vpn entry</param>
        public bool CheckForExistingRASConnection(string vpnEntryName)
        {
            // Any session already held counts as found, whatever its protocol.
            if (VpnSession != null)
            {
                return true;
            }

            VpnConnection rasConn = VpnConnection.TryCreate(vpnEntryName, NetworkAdapters);
            if (rasConn == null)
            {
                return false;
            }

            // The found RAS connection is adopted as the session and reported Connected with
            // existingConnection true, on a pool task.
            VpnSession = rasConn;
            Task.Factory.StartNew(ReportExistingConnection);
            logger.Info("Found existing RAS connection matching name " + rasConn.Protocol);
            return true;
        }

        public void BeginUpdateSoftEtherVpn(string url, string hash)
        {
            // If IsUpdateAvailable returns true, no update task is started.
            if (softEtherClient.IsUpdateAvailable())
            {
                logger.Debug(GetResourceString(4410));
                return;
            }

            Task.Factory.StartNew(() =>
            {
                try
                {
                    softEtherClient.Update(url, hash);
                    SoftEtherVpnUpdated?.Invoke(this, hash);
                }
                catch (Exception ex)
                {
                    // ReportedException is logged with Error; any other failure goes through
                    // ErrorWithSentry. No event is raised on failure.
                    if (ex is ReportedException)
                        logger.Error(GetResourceString(19320), ex);
                    else
                        logger.ErrorWithSentry(GetResourceString(19320), ex);
                }
            });
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion Implementation

        /// <summary>
        /// Disposing false does nothing. Teardown order: the monitor, then the session (detached
        /// and disposed), the watcher, the worker, and last the adapter hold.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            TrafficMonitor = null;
            VpnSession = null;

            StopAdapterWatcher(adapterWatcher);

            stateWorker.Dispose();

            vpnAdapter.Close();
        }

        /// <summary>
        /// Runs on a pool thread: it sleeps 10 seconds, then restores the bind address unless a new
        /// connect is under way.
        /// </summary>
        private void RestoreLocalBindAddressLater()
        {
            Thread.Sleep(10000);
            if (State != ConnectionState.Connecting)
            {
                SetLocalBindAddress(true);
            }
        }

        private void ReportExistingConnection()
        {
            // existingConnection true makes OnConnected skip the delayed bind restore and the
            // interface binding.
            ApplyStateChange(new ConnectionStateChanged(ConnectionState.Connected), true);
        }

        private partial class StateWorker : IDisposable
        {
            /// <summary>
            /// StartWaiting takes its token and Dispose disposes it.
            /// </summary>
            private CancellationTokenSource cancellation = null;

            /// <summary>
            /// Read by IsRunning, which RunStateChange and OnConnected use to tell worker-driven
            /// reconnects apart.
            /// </summary>
            private bool running = false;

            private readonly object syncRoot = new object();

            /// <summary>
            /// Set by SignalReady when RunStateChange turns a Disconnected report into Connecting.
            /// </summary>
            private readonly ManualResetEventSlim readyEvent = new ManualResetEventSlim(false);

            /// <summary>
            /// The Connection this worker serves; it is set once in the constructor.
            /// </summary>
            private readonly Connection owner = null;

            public StateWorker(Connection owner)
            {
                this.owner = owner;
            }

            public bool IsRunning()
            {
                return running;
            }

            public void SignalReady()
            {
                readyEvent.Set();
            }

            /// <summary>
            /// Stop runs first. Each disposal is passed to Try.Catch on its own, so the event is
            /// still disposed if the cancellation source throws.
            /// </summary>
            public void Dispose()
            {
                Stop();
                Try.Catch(DisposeCancellation);
                Try.Catch(DisposeReadyEvent);
            }

            private void StartWaitTask(CancellationToken token)
            {
                // The token goes both to WaitAndConnect and to StartNew, so a token cancelled
                // before the task starts keeps the task from running.
                Task.Factory.StartNew(() => WaitAndConnect(token), token);
            }

            private void StartWaiting()
            {
                StartWaitTask(cancellation.Token);
            }

            private void DisposeCancellation()
            {
                cancellation.Dispose();
            }

            private void DisposeReadyEvent()
            {
                readyEvent.Dispose();
            }
        }
    }
}
