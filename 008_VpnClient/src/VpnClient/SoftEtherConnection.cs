/*
 * Runs one VPN session through a local client service that is driven by a command client.
 * ConnectToServer runs synchronously: it waits for pending updater work, makes sure the service is
 * installed, points at the expected executable and is freshly started, and connects the command
 * client. It then prepares the virtual adapter and the account, adjusts the adapter's DNS, issues
 * the account connect and hands monitoring to ConnectContext on a long-running task. Disconnection
 * is cooperative: BeginDisconnect stores a reason, and CheckDisconnectRequested, called between
 * steps and by the monitoring loop, sees it and tears the account and client down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using CommandLine.Exceptions;
using Connections2;
using Endpoints;
using Errors.Messages;
using Calmedor.Common;
using Calmedor.ComLib;
using Calmedor.VpnLib.Vpn;
using NetworkAdapters;
using Paths;
using Resources;
using Runtime.Exceptions;
using Tunnel.Settings;
using Vpn;
using VpnClient2;

namespace VpnClient
{
    internal partial class SoftEtherConnection : VpnConnectionBase
    {

        /// <summary>
        /// Account name used for every command-client account call, read once from the global
        /// configuration.
        /// </summary>
        private readonly string accountName;
        private VpnCommandClient client;
        /// <summary>
        /// Becomes true only once the Exited handler is attached. Until then Disconnect raises
        /// Disconnected itself, because no process-exit event will report it.
        /// </summary>
        private bool connectionStarted;
        /// <summary>
        /// Null while no disconnect is pending. A value here makes every CheckDisconnectRequested
        /// call return true, and OnProcessExited reports it as the reason.
        /// </summary>
        private DisconnectReason? disconnectReason;
        private readonly OpenVpnLauncher launcher;

        internal SoftEtherConnection(Calmedor.Common.Logging.ILogger logger, VpnContext.IVpnEnvironment connection)
            : base(logger, connection)
        {
            this.accountName = global::Configuration.GlobalConfig.Get("product");
            this.launcher = new OpenVpnLauncher(StringResources.Get(10328));
        }

        internal void ConnectToServer(TunnelSettings settings)
        {
            ConnectContext context = new ConnectContext();
            context.Owner = this;
            // Null settings throw before the state or any field changes; valid settings move the
            // state to Connecting first.
            if (settings != null)
            {
                SetState(ConnectionState.Connecting);
            }
            else
                throw new ArgumentNullException(StringResources.Get(19114));
            // Clears what a previous attempt on the same instance left behind.
            this.connectionStarted = false;
            this.disconnectReason = null;

            // Logs once, then polls every 500 ms with no timeout until no update is pending or a
            // disconnect is requested.
            if (this.Connection.SoftEtherVpnUpdater.IsUpdateAvailable())
                this.GetLogger().Debug(StringResources.Get(19130));
            while (this.Connection.SoftEtherVpnUpdater.IsUpdateAvailable() && !this.CheckDisconnectRequested())
                Thread.Sleep(500);
            if (this.CheckDisconnectRequested())
                return;

            // Every enumerated data path must exist as a file; otherwise a MessageException aborts
            // the attempt.
            foreach (string dataPath in AppPaths.EnumerateDataPaths())
            {
                if (!File.Exists(Path.Combine(dataPath)))
                    throw new MessageException(StringResources.Get(19232));
            }

            // When the service is missing, the installer is started and polled every 250 ms for
            // about 30 seconds. The loop exits either way, and the GetService check below decides
            // whether setup can go on.
            if (!ServiceControllerExtensions.IsServiceInstalled(StringResources.Get(19298)))
            {
                this.GetLogger().Debug(StringResources.Get(19324));
                Process installer = Process.Start(AppPaths.GetPlatformDataDirectory(), StringResources.Get(19408));
                DateTime started = DateTime.Now;
                while (true)
                {
                    Thread.Sleep(250);
                    if (ServiceControllerExtensions.IsServiceInstalled(StringResources.Get(19298)))
                    {
                        this.GetLogger().Debug(StringResources.Get(19428));
                        break;
                    }
                    if (DateTime.Now.Subtract(started).TotalSeconds > 30d)
                    {
                        this.GetLogger().Debug(StringResources.Get(19476));
                        break;
                    }
                }
                Thread.Sleep(100);
                Try.Catch(() => installer.Kill());
            }

            using (ServiceController service = ServiceControllerExtensions.GetService(StringResources.Get(19298)))
            {
                if (service == null)
                    throw new Exception(StringResources.Get(19538));
                // The image path has a resource substring removed and its quotes trimmed, then is
                // compared case-insensitively with the expected executable path; a mismatch aborts
                // with RuntimeException.
                string imagePath = service.GetImagePath()?.Replace(StringResources.Get(19616), null).Trim('"');
                if (imagePath == null)
                    throw new Exception(StringResources.Get(19638));
                if (!string.Equals(new FileInfo(imagePath).FullName, AppPaths.GetPlatformDataDirectory(), StringComparison.OrdinalIgnoreCase))
                    throw new RuntimeException(StringResources.Get(19752));
                // A running service is stopped, waiting up to 10 s, and then started, so each
                // attempt begins with a fresh process. If it is still running after the wait,
                // Start is skipped.
                if (service.IsRunning())
                {
                    this.GetLogger().Debug(StringResources.Get(19836));
                    service.Stop();
                    service.WaitForStatusEx(ServiceControllerStatus.Stopped, 10000);
                }
                if (!service.IsRunning())
                {
                    this.GetLogger().Debug(StringResources.Get(19912));
                    service.Start();
                }
                // Waits up to 10 s for the running state; otherwise setup fails.
                if (!service.WaitForRunning(10000))
                    throw new Exception(StringResources.Get(19988));
            }

            this.client = new VpnCommandClient(AppPaths.GetDataSubdirectory(), StringResources.Get(20078));
            try
            {
                this.client.Connect(((SoftEtherVpnConfiguration) settings.VpnConfiguration).ManagementPassword);
            }
            catch (Exception ex)
            {
                // A failure while not in IsConnecting is fatal. Otherwise the client is recreated,
                // connected with an empty password and given the configured password, and any
                // failure there is wrapped the same way.
                if (!this.client.IsConnecting)
                    throw new VpnConnectException(ex.Message, ex);
                try
                {
                    this.client.Disconnect();
                    this.client.Dispose();
                    this.client = new VpnCommandClient(AppPaths.GetDataSubdirectory(), StringResources.Get(20078));
                    this.client.Connect("");
                    this.client.PasswordSet(((SoftEtherVpnConfiguration) settings.VpnConfiguration).ManagementPassword);
                }
                catch (Exception ex2)
                {
                    throw new VpnConnectException(ex2.Message, ex2);
                }
            }
            if (this.CheckDisconnectRequested())
                return;

            // Subscribing before setting connectionStarted means the Exited handler is in place
            // whenever the flag reads true.
            this.client.Exited += context.OnProcessExited;
            this.connectionStarted = true;
            context.Config = (SoftEtherVpnConfiguration) settings.VpnConfiguration;
            Dictionary<string, string> nicSettings = this.client.NicGetSetting(StringResources.Get(20100));
            string value;
            // If the setting does not show the expected adapter, a helper process is used while
            // the adapter is created: an existing one found by id or a newly started one. The
            // finally block kills it even when creation fails.
            if (!(nicSettings.TryGetValue(StringResources.Get(20110), out value) &&
                  string.Equals(value, StringResources.Get(20100), StringComparison.OrdinalIgnoreCase)))
            {
                int? helperProcessId = context.Config.UiHelperProcessId;
                Process helper = helperProcessId.HasValue
                    ? Process.GetProcessById(helperProcessId.Value)
                    : Process.Start(AppPaths.GetPlatformDataDirectory(), StringResources.Get(20168));
                try
                {
                    Thread.Sleep(100);
                    object nic = this.client.NicCreate(StringResources.Get(20100));
                    if (nic == null || !((ServerEndpoint) nic).IsEncrypted())
                    {
                        CommandLineParams commandLineParams = new CommandLineParams();
                        commandLineParams.FileName = AppPaths.GetPlatformDataDirectory();
                        commandLineParams.Args = StringResources.Get(20168);
                        commandLineParams.WorkingDirectory = Path.GetDirectoryName(AppPaths.GetPlatformDataDirectory());
                        throw new CommandLineException(commandLineParams);
                    }
                }
                finally
                {
                    if (helper != null)
                        helper.Kill();
                }
                // Re-read so the adapter name used further down comes from the newly created
                // adapter.
                nicSettings = this.client.NicGetSetting(StringResources.Get(20100));
            }
            else if (nicSettings.TryGetValue(StringResources.Get(20136), out value) &&
                     !string.Equals(value, StringResources.Get(20152), StringComparison.OrdinalIgnoreCase))
            {
                this.client.NicEnable(StringResources.Get(20100));
            }
            if (this.CheckDisconnectRequested())
                return;

            Dictionary<string, string> account = this.client.AccountGet(this.accountName);
            NetworkCredential credentials = (NetworkCredential) settings.Credentials;
            string serverAddress;
            // An address containing ':' (an IPv6 literal) goes through a resource format pattern;
            // any other address is used as its plain string.
            if (this.Connection.RemoteAddress.ToString().IndexOf(':') != -1)
                serverAddress = string.Format(StringResources.Get(20186), this.Connection.RemoteAddress);
            else
                serverAddress = this.Connection.RemoteAddress.ToString();

            string existingAccount;
            // An existing account is updated field by field: username and server are set only when
            // they differ, while the password, detail settings and certificate are always
            // rewritten.
            if (account.TryGetValue(StringResources.Get(20200), out existingAccount) && existingAccount == this.accountName)
            {
                string existingUser;
                if (!account.TryGetValue(StringResources.Get(20258), out existingUser) || existingUser != credentials.UserName)
                    this.client.AccountUsernameSet(this.accountName, credentials.UserName);
                this.client.AccountPasswordSet(this.accountName, credentials.Password);
                string existingServer;
                if (!account.TryGetValue(StringResources.Get(20280), out existingServer) || existingServer != serverAddress)
                    this.client.AccountSet(this.accountName, serverAddress);
                // Split tunnelling is passed as a flag, so any mode other than Off enables it.
                this.client.AccountDetailSet(this.accountName, context.Config.MaxConnection, context.Config.AdditionalConnectionInterval, context.Config.HalfConnection, context.Config.DisableUdpAcceleration,
                    settings.SplitTunnelMode != SplitTunnelMode.Off);
                string secretState;
                if (!account.TryGetValue(StringResources.Get(20348), out secretState) || string.Equals(secretState, StringResources.Get(20402)))
                    this.client.SetSecret(this.accountName);
                context.WriteServerCertificateFile();
            }
            else
            {
                // A new account gets the same password, detail, secret and certificate setup, plus
                // fixed retry values and a hidden status.
                this.client.AccountCreate(this.accountName, serverAddress, credentials.UserName, StringResources.Get(20100));
                this.client.AccountPasswordSet(this.accountName, credentials.Password);
                this.client.AccountRetrySet(this.accountName, 0, 15);
                this.client.AccountStatusHide(this.accountName);
                this.client.AccountDetailSet(this.accountName, context.Config.MaxConnection, context.Config.AdditionalConnectionInterval, context.Config.HalfConnection, context.Config.DisableUdpAcceleration,
                    settings.SplitTunnelMode != SplitTunnelMode.Off);
                this.client.SetSecret(this.accountName);
                context.WriteServerCertificateFile();
            }
            if (this.CheckDisconnectRequested())
                return;

            string adapterName;
            // If the name entry is missing, adapterName stays null and is still passed to
            // NetworkAdapter.
            nicSettings.TryGetValue(StringResources.Get(20420), out adapterName);
            context.Adapter = new NetworkAdapter(adapterName);
            context.Adapter.Refresh();
            // SetDnsServers is called with null for each IP version whose current servers do not
            // match the settings.
            if (!context.Adapter.HasDnsServers(settings.DnsServers, IpVersion.IPv4))
                context.Adapter.SetDnsServers(null, IpVersion.IPv4);
            if (!context.Adapter.HasDnsServers(settings.DnsServersV6, IpVersion.IPv6))
                context.Adapter.SetDnsServers(null, IpVersion.IPv6);
            // The connect is only issued here. ConnectWithRetry watches the outcome on a
            // long-running task, so this method returns while the state is still Connecting.
            this.client.AccountConnect(this.accountName);
            Task.Factory.StartNew(new Action(context.ConnectWithRetry), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Base disposal runs first. Only explicit disposal then calls Disconnect(false), which
        /// notifies, through Try.Catch.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing)
                return;
            Try.Catch(() => this.Disconnect(false));
        }

        /// <summary>
        /// Does nothing once Disconnected. Otherwise it records Successfull and raises
        /// Disconnecting unless silent. If the client process was never started, Disconnected is
        /// raised here because no Exited event will follow.
        /// </summary>
        public override void Disconnect(bool silent)
        {
            if (this.GetState() == ConnectionState.Disconnected)
                return;
            this.BeginDisconnect(DisconnectReason.Successfull, !silent);
            if (!this.connectionStarted)
            {
                this.OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected)
                {
                    DisconnectReason = DisconnectReason.Successfull
                });
            }
        }

        /// <summary>
        /// The reason is stored before teardown, so any later CheckDisconnectRequested returns true
        /// and OnProcessExited reports this reason.
        /// </summary>
        private void BeginDisconnect(DisconnectReason reason, bool notify = false)
        {
            this.GetLogger().Debug(string.Format(StringResources.Get(20432), (object) reason));
            this.disconnectReason = reason;
            if (notify)
                this.OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnecting));
            this.DisconnectAccount();
        }

        /// <summary>
        /// Returns true and repeats the teardown whenever a reason is set, so callers only need to
        /// return.
        /// </summary>
        private bool CheckDisconnectRequested()
        {
            if (!this.disconnectReason.HasValue)
                return false;
            this.DisconnectAccount();
            return true;
        }

        private void DisconnectAccount()
        {
            // The account disconnect is sent while the command connection is still open. Closing
            // the client afterwards is what ends the monitoring loop's IsConnected condition.
            Try.Catch(() => this.client.AccountDisconnect(this.accountName));
            Try.Catch(() => this.client.Disconnect());
        }

        public override VpnProtocol Protocol => VpnProtocol.SoftEther;
    }
}
