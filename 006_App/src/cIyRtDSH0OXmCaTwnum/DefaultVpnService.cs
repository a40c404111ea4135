/*
 * Drives VPN connections through a backend service host. ConnectSynchronously resolves the target
 * server, builds protocol-specific connect options from the stored settings and backend access
 * data, and hands them to the service connection; ConnectAsync runs it on a worker thread. Event
 * handlers move to each new connection object the host reports, and its events are re-raised as
 * this class's own. On a disconnect, the reason selects recovery: a fallback to the next protocol,
 * a token refresh and retry, a driver installer prompt, or a message dialog. HostName,
 * CurrentProtocol, the resolved IP and the fallback list are set by a fresh connect and reused by
 * every retry, which passes reconnection=true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using App.Settings;
using Bootstrapper;
using bu0I3sSm5uB9WnKeOCy;
using Ds5QcllHGYci1o4pL2x;
using Hn6erOGp0E2ACU0HI5E;
using KDPmc7f1YD5cUBvP9TG;
using KW4LlXUS7ixbOvyej33;
using L5avP5XTaGp5A6xCERF;
using NRaplQXIfGk2Av5JvfW;
using pbA9RQ6tn3FE8w73Kb;
using Qat5UYlaGQhLt0JZkjD;
using rBHjPEfqmw4RtHPr9aR;
using tTyqqolvwJkAgWFLgju;
using VxcFHVlRGAKU74dsSBU;
using yiMXICGyitmQX03Aem0;
using YGTSu9GM9hoLlmeAXtG;

using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Localization;

namespace cIyRtDSH0OXmCaTwnum
{
	/// <summary>
	/// Class that handle creating/closing connections with vpn via backend service API.
	/// </summary>
	class DefaultVpnService : ConnectionManagerBase, IConnectionManager
	{
		/// <summary>
		/// Set by GetServerIp only on a non-reconnection attempt and read back as a string, so
		/// retries reuse the address found by the last fresh attempt.
		/// </summary>
		private object _serverIp;
		/// <summary>
		/// Protocols still left to try after a connection error. It is rebuilt on each fresh
		/// connect; the fallback path removes the failed protocol and retries with the first one
		/// that remains.
		/// </summary>
		private List<VpnProtocol> _availableVpnProtocols;
		private readonly object _dnsSettingsProvider;
		public event EventHandler<TrafficInfo> TrafficUpdated;
		public event EventHandler NetworkDisabled;
		public event EventHandler<bool> ServiceStatusChanged;
		public event EventHandler RetryRequested;
		public virtual event EventHandler<ConnectionStatusEventArgs> ConnectionStateChanged;

		public string ResolvedIpAddress
		{
			// Null when both DNS resolution and the backend preferences lookup failed on the last
			// fresh attempt.
			get { return (string)_serverIp; }
		}

		private string _hostname;
		public string HostName
		{
			get { return _hostname; }
			private set
			{
				_hostname = value;
			}
		}

		private bool _isBusy;
		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				_isBusy = value;
			}
		}

		private bool _isReconnecting;
		public bool IsReconnecting
		{
			get { return _isReconnecting; }
			set
			{
				_isReconnecting = value;
			}
		}

		private ConnectionState _status;
		public ConnectionState ConnectionState
		{
			get { return _status; }
			private set
			{
				_status = value;
			}
		}

		private bool _networkDisabled;
		public bool IsNetworkDisabled
		{
			get { return _networkDisabled; }
			private set
			{
				_networkDisabled = value;
			}
		}

		private VpnProtocol _protocol;
		public VpnProtocol CurrentProtocol
		{
			get { return _protocol; }
			private set { _protocol = value; }
		}

		/// <summary>
		/// This property and the two below fetch from GetContext() on every access instead of
		/// caching, so they follow any change of context.
		/// </summary>
		private IServiceHost ServiceInterface
		{
			get { return GetContext().ServiceInterface; }
		}

		private IVpnApi API
		{
			get { return GetContext().GetApi(); }
		}

		private ISettingsStore AppSettings
		{
			get { return GetContext().AppSettings; }
		}

		private static string GetStringResource(int id)
		{
			return RuntimeHelper.GetString(id);
		}

		/// <summary>
		/// When the host swaps its connection object, handlers are taken off the old one so a stale
		/// connection can no longer raise events here. The new one gets PrepareRasBook(false)
		/// before it is subscribed.
		/// </summary>
		private void ServiceInterfaceOnConnectionChanged(object sender, IEventSource<IVpnConnection> args)
		{
			if (args.GetOldValue() != null)
			{
				args.GetOldValue().NetworkDisabled -= ServiceInterfaceOnNetworkDisabled;
				args.GetOldValue().TrafficUpdated -= ServiceInterfaceOnTrafficUpdated;
				args.GetOldValue().ConnectionStateChanged -= ServiceInterfaceOnConnectionStateChanged;
			}

			if (args.GetNewValue() != null)
			{
				args.GetNewValue().PrepareRasBook(false);
				args.GetNewValue().NetworkDisabled += ServiceInterfaceOnNetworkDisabled;
				args.GetNewValue().TrafficUpdated += ServiceInterfaceOnTrafficUpdated;
				args.GetNewValue().ConnectionStateChanged += ServiceInterfaceOnConnectionStateChanged;
			}
		}

		/// <summary>
		/// Acts only while IsBusy. Extra carries the installer command line as JSON, and the
		/// dialog-driven install runs through the dispatcher.
		/// </summary>
		private async Task InstallTapDriverAsync(string extra)
		{
			if (!IsBusy)
				return;

			CommandLineParams commandLine = JsonHelper.DeserializeFromString<CommandLineParams>(extra);
			await DispatcherContext.Current.Invoke<Task>(() => RunTapInstallerAsync(commandLine));
		}

		/// <summary>
		/// Asks first and stops on anything but Yes. A nonzero exit code is turned into an
		/// exception so it reaches the same error dialog as a failed start. After a successful
		/// install it reconnects with OpenVPN after a 200 delay, as a reconnection that reuses the
		/// stored IP and fallback list.
		/// </summary>
		private async Task RunTapInstallerAsync(CommandLineParams commandLine)
		{
			if (GetContext().GetMessageBoxService().ShowMessageBoxDialog(ResourceNames.ConnectManager_TapDriverInstallationRequiredText, ResourceNames.Common_Warning,
				MessageBoxButton.YesNo, MessageBoxImage.Exclamation, true, ResourceNames.Common_Install, ResourceNames.Common_Cancel) != MessageBoxResult.Yes)
			{
				return;
			}

			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.FileName = commandLine.FileName;
			startInfo.Arguments = commandLine.Args;
			startInfo.WorkingDirectory = commandLine.WorkingDirectory;
			startInfo.Verb = GetStringResource(13236);

			bool installed = false;
			try
			{
				Process installer = Process.Start(startInfo);
				installer.WaitForExit();

				if (installer.ExitCode != 0)
				{
					throw new Exception(GetStringResource(29062) + installer.ExitCode.ToString());
				}

				installed = true;
			}
			catch (Exception exception)
			{
				GetContext().GetMessageBoxService().ShowMessageBox(string.Format(ResourceNames.ConnectManager_TapDriverInstallationError_TextFrmt.ToString(), exception.Message),
					ResourceNames.Common_Error.ToString(), MessageBoxButton.OK, MessageBoxImage.Hand);
			}

			if (installed)
			{
				await ConnectAsync(HostName, VpnProtocol.OpenVpn, true, 200);
			}
		}

		/// <summary>
		/// Repeated notifications of the current state are ignored, so subscribers and recovery
		/// logic see each transition once.
		/// </summary>
		private async void ServiceInterfaceOnConnectionStateChanged(object sender, ConnectionStateChanged state)
		{
			if (ConnectionState == state.State)
				return;

			// Disconnect handling starts before ConnectionState is updated, because the fallback and
			// token checks compare the old Connecting state with the new Disconnected one.
			Task disconnectHandling = null;
			if (state.State == ConnectionState.Disconnected)
			{
				disconnectHandling = OnConnectionStateChanged(state);
			}

			// Logged before the assignment so both the old and the new state appear in the
			// message.
			GetLogger().Debug(string.Format(GetStringResource(27058), ConnectionState, state.State, state.ForceMode));

			ConnectionState = state.State;

			// Copied to a local so a subscriber detaching between the null check and the call
			// cannot cause a null invocation.
			EventHandler<ConnectionStatusEventArgs> handler = ConnectionStateChanged;
			if (handler != null)
			{
				ConnectionStatusEventArgs newState = new ConnectionStatusEventArgs();
				newState.State = state.State;
				newState.IsConnected = state.ExternAdapterWatcherRunning;
				newState.DisconnectReason = state.DisconnectReason;
				handler(this, newState);
			}

			// Awaited only after subscribers were notified, so the state change is published
			// without waiting for installer dialogs or a retry to finish.
			if (disconnectHandling != null)
			{
				await disconnectHandling;
			}
		}

		private void ServiceInterfaceOnTrafficUpdated(object sender, TrafficInfo trafficInfo)
		{
			if (TrafficUpdated != null) TrafficUpdated(this, trafficInfo);
		}

		/// <summary>
		/// Only the first notification raises NetworkDisabled; later ones are dropped until
		/// SetNetworkEnabled clears the flag.
		/// </summary>
		private void ServiceInterfaceOnNetworkDisabled(object sender, EventArgs eventArgs)
		{
			if (IsNetworkDisabled)
				return;

			IsNetworkDisabled = true;

			if (NetworkDisabled != null)
			{
				NetworkDisabled(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// With reconnect it starts a reconnection after a 100 delay and arms a one-shot handler
		/// that saves settings once Connected. Removing the handler before adding it keeps at most
		/// one subscription across repeated calls. Without reconnect it asks the service to
		/// re-enable the network and raises ServiceStatusChanged(false).
		/// </summary>
		public void SetNetworkEnabled(bool reconnect)
		{
			GetLogger().Debug(string.Format(GetStringResource(18142), reconnect));

			IsNetworkDisabled = false;

			if (reconnect)
			{
				ConnectAsync(HostName, CurrentProtocol, true, 100);

				ConnectionStateChanged -= ConnectionStateChangedEventHandler;
				ConnectionStateChanged += ConnectionStateChangedEventHandler;
				return;
			}

			try
			{
				ServiceInterface.Connection.EnableNetwork();
			}
			catch (Exception exception)
			{
				GetLogger().Error(GetStringResource(18222), exception);
			}

			if (ServiceStatusChanged != null)
			{
				ServiceStatusChanged(this, false);
			}
		}

		/// <summary>
		/// Ignores every state but Connected, then unsubscribes itself, so settings are saved once
		/// per armed reconnect.
		/// </summary>
		private void ConnectionStateChangedEventHandler(object sender, ConnectionStatusEventArgs args)
		{
			if (args.State != ConnectionState.Connected)
				return;

			ConnectionStateChanged -= ConnectionStateChangedEventHandler;

			AppSettings.Save();
		}

		/// <summary>
		/// The reconnecting flag records whether a retry was started. Only when none was is the
		/// hosts entry removed, because a retry is a reconnection and does not add it again.
		/// </summary>
		private async Task OnConnectionStateChanged(ConnectionStateChanged state)
		{
			bool reconnecting = false;

			GetLogger().Warn(string.Format(GetStringResource(27144), state.DisconnectReason));

			DisconnectReason? reason = state.DisconnectReason;
			if (reason.HasValue)
			{
				switch (reason.GetValueOrDefault())
				{
					case DisconnectReason.ConnectionError:
						// Fallback applies only when the attempt failed while still Connecting,
						// not when an established tunnel drops. Example with no fallback list in
						// settings: IKEv2 gives [OpenVpn, Sstp]. IKEv2 fails, its Remove finds
						// nothing and OpenVpn is tried. OpenVpn fails, leaving [Sstp], and Sstp is
						// tried. When Sstp fails the list is empty, a warning is logged and no
						// retry starts.
						if (AppSettings.Settings.UseFallback && ConnectionState == ConnectionState.Connecting && state.State == ConnectionState.Disconnected)
						{
							_availableVpnProtocols.Remove(CurrentProtocol);

							if (_availableVpnProtocols.Count == 0)
							{
								GetLogger().Warn(GetStringResource(27366));
							}
							else
							{
								VpnProtocol fallbackProtocol = _availableVpnProtocols[0];
								GetLogger().Debug(string.Format(GetStringResource(27402), fallbackProtocol));

								reconnecting = true;
								await ConnectAsync(HostName, fallbackProtocol, true, 200);
							}
						}
						break;

					case DisconnectReason.RasTimeout:
						// The timeout dialog is shown on the UI thread and only while IsBusy;
						// answering Yes raises RetryRequested.
						if (IsBusy)
						{
							DispatcherContext.Current.Invoke(new Action(ShowRasTimeoutMessage));
						}
						break;

					case DisconnectReason.AuthenticationFailed:
						// A token refresh is tried only for a failed attempt made while
						// IsReconnecting. On success the same protocol is retried after a 2000
						// delay; otherwise only a warning is logged.
						if (IsReconnecting && ConnectionState == ConnectionState.Connecting && state.State == ConnectionState.Disconnected)
						{
							GetLogger().Info(GetStringResource(27188));

							if (API.RefreshToken(AppSettings.Settings.Username))
							{
								reconnecting = true;
								await ConnectAsync(HostName, CurrentProtocol, true, 2000);
							}
							else
							{
								GetLogger().Warn(GetStringResource(27274));
							}
						}
						break;

					case DisconnectReason.TapDriverMissing:
						await InstallTapDriverAsync(state.Extra);
						break;

					case DisconnectReason.SoftEtherDriverMissing:
						await InstallSoftEtherDriverAsync(state.Extra);
						break;

					case DisconnectReason.SoftEtherConflict:
						ShowSoftEtherConflict();
						break;
				}
			}

			if (!reconnecting)
			{
				RemoveHostsEntry();
			}
		}

		/// <summary>
		/// Like the installer paths, the dialog appears only while IsBusy.
		/// </summary>
		private void ShowSoftEtherConflict()
		{
			if (!IsBusy)
				return;

			DispatcherContext.Current.Invoke(new Action(ShowSoftEtherConflictMessage));
		}

		private async Task InstallSoftEtherDriverAsync(string extra)
		{
			if (!IsBusy)
				return;

			CommandLineParams commandLine = JsonHelper.DeserializeFromString<CommandLineParams>(extra);
			await DispatcherContext.Current.Invoke<Task>(() => RunSoftEtherInstallerAsync(commandLine));
		}

		/// <summary>
		/// Unlike the TAP path it does not wait for the started process. Its id is passed through
		/// ConnectAsync into the SoftEther configuration. A null process shows an error, and no
		/// reconnect follows.
		/// </summary>
		private async Task RunSoftEtherInstallerAsync(CommandLineParams commandLine)
		{
			if (GetContext().GetMessageBoxService().ShowMessageBoxDialog(ResourceNames.ConnectManager_SoftEtherDriverInstallationRequiredText, ResourceNames.Common_Warning,
				MessageBoxButton.YesNo, MessageBoxImage.Exclamation, true, ResourceNames.Common_Install, ResourceNames.Common_Cancel) != MessageBoxResult.Yes)
			{
				return;
			}

			ProcessStartInfo startInfo = new ProcessStartInfo { FileName = commandLine.FileName };
			startInfo.Arguments = commandLine.Args;
			startInfo.WorkingDirectory = commandLine.WorkingDirectory;
			Process uiHelper = Process.Start(startInfo);

			if (uiHelper == null)
			{
				GetContext().GetMessageBoxService().ShowMessageBox(ResourceNames.ConnectManager_SoftEtherDriverInstallationError_Text, ResourceNames.Common_Error,
					MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			await ConnectAsync(HostName, VpnProtocol.SoftEther, true, 200, uiHelper.Id);
		}

		/// <summary>
		/// Resolution and the hosts entry happen only on a fresh attempt. A failed DNS lookup falls
		/// back to the backend preferences label. IKEv2 and SSTP always connect by hostname, mapped
		/// to the IP through a hosts entry; other protocols connect by the IP string. Example:
		/// OpenVPN with a successful lookup returns the IP and adds no hosts entry; OpenVPN with a
		/// failed lookup returns the preferences label and does add one.
		/// </summary>
		private string GetServerIp(string hostname, VpnProtocol protocol, bool reconnection)
		{
			if (!reconnection)
			{
				bool resolveFailed = true;

				try
				{
					// Blocking on Result is acceptable here because callers run on a worker thread
					// through ConnectAsync. Any failure, wrapped or not, lands in the catch-all.
					IPAddress serverIp = NetworkHelper.ResolveHostAsync(hostname).Result;
					_serverIp = serverIp.ToString();
					resolveFailed = false;
				}
				catch (Exception)
				{
					GetLogger().Warn(GetStringResource(18272));
				}

				if (resolveFailed)
				{
					Preferences preferences = API.GetServerPreferences(hostname);
					_serverIp = preferences != null ? preferences.GetLabel() : null;
					ServicePointManager.DnsRefreshTimeout = 0;
				}

				// The entry is also needed when DNS failed, so later lookups of the hostname still
				// reach the server.
				if (protocol == VpnProtocol.IKEv2 || protocol == VpnProtocol.Sstp || resolveFailed)
				{
					try
					{
						ServiceInterface.GetNetwork().AddHostsEntry((string)_serverIp, hostname);
					}
					catch (Exception ex)
					{
						GetLogger().Warn(GetStringResource(18408) + ex.Message);
					}
				}
			}

			// Reconnections reach this point without resolving, so they return the stored address.
			if (protocol == VpnProtocol.IKEv2 || protocol == VpnProtocol.Sstp)
			{
				return hostname;
			}

			return (string)_serverIp;
		}

		/// <summary>
		/// Deletes the entry for the most recent HostName. Failures are only logged, so cleanup
		/// never interrupts disconnect handling.
		/// </summary>
		private void RemoveHostsEntry()
		{
			try
			{
				ServiceInterface.GetNetwork().DeleteHostsEntry(HostName);
			}
			catch (Exception ex)
			{
				GetLogger().Warn(GetStringResource(18480) + ex.Message);
			}
		}

		/// <summary>
		/// A non-empty FallbackProtocols setting wins: it is copied without the protocol in use,
		/// and fromSettings is true. List.Remove drops only the first match. Otherwise a built-in
		/// order is filtered through GetSupportedProtocols, so an override that narrows support
		/// narrows fallback too. SoftEther has no case and gets an empty list.
		/// </summary>
		private List<VpnProtocol> FindAvailableVpnProtocols(VpnProtocol defaultProfile, out bool fromSettings)
		{
			if (AppSettings.Settings.FallbackProtocols.Count > 0)
			{
				var available = new List<VpnProtocol>(AppSettings.Settings.FallbackProtocols);

				available.Remove(defaultProfile);

				fromSettings = true;

				return available;
			}

			fromSettings = false;

			var alternatives = new List<VpnProtocol>();
			var availables = GetSupportedProtocols().ToList();

			void SearchAlternatives(VpnProtocol vpm)
			{
				if (!availables.Contains(vpm))
				{
					return;
				}

				alternatives.Add(vpm);
			}

			switch (defaultProfile)
			{
				case VpnProtocol.IKEv2:
					SearchAlternatives(VpnProtocol.OpenVpn);
					SearchAlternatives(VpnProtocol.Sstp);
					break;

				case VpnProtocol.OpenVpn:
					SearchAlternatives(VpnProtocol.IKEv2);
					SearchAlternatives(VpnProtocol.Sstp);
					break;

				case VpnProtocol.Sstp:
					SearchAlternatives(VpnProtocol.IKEv2);
					SearchAlternatives(VpnProtocol.OpenVpn);
					break;
			}

			return alternatives;
		}

		/// <summary>
		/// With limiting on, the megabyte limit becomes bytes in ulong arithmetic: 500 gives 500 ×
		/// 1024 × 1024 = 524,288,000. Any other case passes null to the service.
		/// </summary>
		public void ConfigureTrafficMonitor(bool enable)
		{
			if (enable && GetContext().AppSettings.Settings.StartupFlags.LimitTraffic)
			{
				TrafficMonitorParams cache = new TrafficMonitorParams();

				cache.CurrentTrafficIn = (ulong)GetContext().AppSettings.Settings.TrafficLimit.LimitInMegabytes * 1024ul * 1024ul;
				cache.Interval = 30000;

				ServiceInterface.GetConfiguration().SetTrafficMonitorParams(cache);
				return;
			}

			ServiceInterface.GetConfiguration().SetTrafficMonitorParams(null);
		}

		/// <summary>
		/// Virtual, so subclasses can narrow the protocols offered and, through
		/// FindAvailableVpnProtocols, the fallback candidates.
		/// </summary>
		public virtual IEnumerable<VpnProtocol> GetSupportedProtocols()
		{
			yield return VpnProtocol.Automatic;
			yield return VpnProtocol.IKEv2;
			yield return VpnProtocol.Sstp;
			yield return VpnProtocol.OpenVpn;
			yield return VpnProtocol.SoftEther;
		}

		/// <summary>
		/// Exceptions are logged and reported as false. True means only that the connect request
		/// reached the service without throwing; progress arrives later through
		/// ConnectionStateChanged.
		/// </summary>
		public async Task<bool> ConnectAsync(string hostname, VpnProtocol protocol, bool reconnection = false, int waitTimeout = 0, int? softEtherUiHelperProcessId = null)
		{
			return await Task.Run(delegate
			{
				try
				{
					ConnectSynchronously(hostname, protocol, reconnection, waitTimeout, softEtherUiHelperProcessId);
					return true;
				}
				catch (Exception exception)
				{
					GetLogger().Error(GetStringResource(27460), exception);
					return false;
				}
			});
		}

		/// <summary>
		/// Sleeps for the requested delay and blocks the calling thread, which is why ConnectAsync
		/// runs it with Task.Run.
		/// </summary>
		public void ConnectSynchronously(string hostname, VpnProtocol protocol, bool reconnection, int waitTimeout, int? softEtherUiHelperProcessId = null)
		{
			if (waitTimeout > 0)
				Thread.Sleep(waitTimeout);

			Settings settings = AppSettings.Settings;
			bool isUnexpectedConnectionSwitch = false;
			bool? connectOverTcp = null;

			// Automatic takes the protocol from the auto-connect settings, parsed
			// case-insensitively with IKEv2 as the default. Its ForceTcp value then overrides the
			// OpenVPN transport and SoftEther's UDP acceleration. An empty hostname is also filled
			// from those settings.
			if (protocol == VpnProtocol.Automatic || string.IsNullOrEmpty(hostname))
			{
				if (protocol == VpnProtocol.Automatic)
				{
					isUnexpectedConnectionSwitch = true;
					if (!Enum.TryParse(settings.StartupFlags.AutoConnect.Protocol, true, out protocol))
						protocol = VpnProtocol.IKEv2;

					connectOverTcp = settings.StartupFlags.AutoConnect.ForceTcp;
				}

				if (string.IsNullOrEmpty(hostname))
					hostname = settings.StartupFlags.AutoConnect.Hostname;
			}

			// Stored before anything can throw, so retries and RemoveHostsEntry use this attempt's
			// host and protocol.
			HostName = hostname;
			CurrentProtocol = protocol;

			string targetServer = GetServerIp(hostname, protocol, reconnection);
			var safeDns = ((IDnsSettingsProvider)_dnsSettingsProvider).GetSafeDns();

			// Only a fresh attempt rebuilds the fallback list; reconnections keep walking the
			// existing one.
			if (!reconnection)
			{
				bool fallbackFromSettings;
				_availableVpnProtocols = FindAvailableVpnProtocols(protocol, out fallbackFromSettings);
				string avprotocols = String.Join(GetStringResource(2382), _availableVpnProtocols.Select(kk => kk.ToString()));

				GetLogger().Debug(String.Format(GetStringResource(18558),
						hostname, _serverIp, isUnexpectedConnectionSwitch ? GetStringResource(18660) : "", protocol, waitTimeout, avprotocols, fallbackFromSettings));
			}
			else
			{
				GetLogger().Debug(String.Format(GetStringResource(18676),
						hostname, _serverIp, protocol, waitTimeout));
			}

			ConnectOptions connectOptions = new ConnectOptions
			{
				Protocol = protocol,
				Server = targetServer,
				Username = settings.Username,
				Password = AppSettings.GetCredentialStore().GetPassword(),
				SafeDns = safeDns,
			};

			if (settings.UseCustomDns)
			{
				connectOptions.DnsAddresses = settings.PrimaryDns;
				connectOptions.DnsAddressesV6 = settings.PrimaryDnsV6;
			}

			// OpenVPN needs backend access data, and its absence throws into ConnectAsync's
			// handler. A stored port outside the allowed range is replaced by the minimum in the
			// settings object: a range of 1000–2000 with port 443 becomes 1000. A random-port
			// choice passes the whole range, otherwise a one-port range.
			if (connectOptions.Protocol == VpnProtocol.OpenVpn)
			{
				IOpenVpnPortInfo accessResult = API.GetOpenVpnAccess();

				if (accessResult == null)
				{
					throw new Exception(GetStringResource(18754));
				}

				var openVpnSettings = settings.OpenVpnSettings;

				if (openVpnSettings.Port < accessResult.Port_List.OpenVPN.Min || openVpnSettings.Port > accessResult.Port_List.OpenVPN.Max)
				{
					GetLogger().Debug(string.Format(GetStringResource(18814), openVpnSettings.Port, accessResult.Port_List.OpenVPN.Min));
					openVpnSettings.Port = accessResult.Port_List.OpenVPN.Min;
				}

				connectOptions.OpenVpnConfiguration = new OpenVpnConfiguration
				{
					Adapter = openVpnSettings.Adapter,
					Use24WithTap = openVpnSettings.Use24WithTap,
					Protocol = connectOverTcp.HasValue ? (connectOverTcp.Value ? OpenVpnProtocol.TCP : OpenVpnProtocol.UDP) : openVpnSettings.Protocol,
					ChooseRandomPort = openVpnSettings.ChooseRandomPort,
					Configuration = accessResult.OpenVPN_Extension,
					PortRange = (openVpnSettings.ChooseRandomPort) ?
						new Tuple<int, int>(accessResult.Port_List.OpenVPN.Min, accessResult.Port_List.OpenVPN.Max)
						:
						new Tuple<int, int>(openVpnSettings.Port, openVpnSettings.Port),
				};
			}
			else if (connectOptions.Protocol == VpnProtocol.SoftEther)
			{
				// SoftEther also requires backend access data. An app id is generated, protected
				// and saved only when none exists; it then serves as the management password.
				ISoftEtherServerInfo sslAccess = API.GetSoftEtherAccess();

				if (sslAccess == null)
				{
					throw new Exception(GetStringResource(18892));
				}

				ISoftEtherPasswordStore sslConfig = AppSettings.GetCredentialStore().GetSoftEtherPasswordStore();

				if (string.IsNullOrEmpty(sslConfig.Appid))
				{
					sslConfig.Appid = Guid.NewGuid().ToString(GetStringResource(18962));
					AppSettings.GetCredentialStore().Protect(sslConfig);
					AppSettings.Save();
				}

				connectOptions.SoftEtherVpnConfiguration = new SoftEtherVpnConfiguration
				{
					UiHelperProcessId = softEtherUiHelperProcessId,
					MaxConnection = settings.SoftEtherVpnSettings.MaxConnection,
					AdditionalConnectionInterval = settings.SoftEtherVpnSettings.AdditionalConnectionInterval,
					HalfConnection = settings.SoftEtherVpnSettings.HalfConnection,
					DisableUdpAcceleration = connectOverTcp ?? settings.SoftEtherVpnSettings.DisableUdpAcceleration,
					ManagementPassword = sslConfig.Appid,
					ServerCertificate = sslAccess.ServerCertificate,
				};
			}
			else if (connectOptions.Protocol == VpnProtocol.IKEv2)
			{
				connectOptions.IKEv2Configuration = new IKEv2Configuration
				{
					DisableStealthMode = settings.IKEv2Settings.DisableStealthMode,
				};

				// Custom IKE and IPsec ports are sent only when enabled; otherwise they are left
				// unset.
				if (settings.IKEv2Settings.UseCustomPorts)
				{
					connectOptions.IKEv2Configuration.IKE_SA_Port = settings.IKEv2Settings.IKE_SA_Port;
					connectOptions.IKEv2Configuration.IPSec_SA_Port = settings.IKEv2Settings.IPSec_SA_Port;
				}
			}

			// The traffic monitor is reconfigured from current settings before every connect
			// request.
			ConfigureTrafficMonitor(true);

			ServiceInterface.Connection.Connect(connectOptions);
		}

		/// <summary>
		/// Already disconnected or disconnecting is only logged. Service errors are logged, not
		/// thrown, so callers never see a failure here.
		/// </summary>
		public void Disconnect(bool hard)
		{
			ConnectionState stateBeforeTimer = ConnectionState;

			if (stateBeforeTimer == ConnectionState.Disconnected || stateBeforeTimer == ConnectionState.Disconnecting)
			{
				GetLogger().Warn(string.Format(GetStringResource(18968), stateBeforeTimer));
				return;
			}

			GetLogger().Debug(string.Format(GetStringResource(19056), stateBeforeTimer));

			try
			{
				ServiceInterface.Connection.Disconnect(hard);
			}
			catch (Exception exception)
			{
				GetLogger().Error(GetStringResource(19120), exception);
			}
		}

		public async Task DisconnectAsync(bool hard)
		{
			await Task.Run(() => Disconnect(hard));
		}

		/// <summary>
		/// Service errors count as no existing connections.
		/// </summary>
		public bool HasExistingRasConnections()
		{
			try
			{
				if (ServiceInterface.Connection.CheckForExistingRasConnections())
				{
					return true;
				}
			}
			catch (Exception exception)
			{
				GetLogger().Error(GetStringResource(19162), exception);
			}

			return false;
		}

		/// <summary>
		/// Runs on the UI thread through the dispatcher from the RasTimeout branch.
		/// </summary>
		private void ShowRasTimeoutMessage()
		{
			if (GetContext().GetMessageBoxService().ShowMessageBox(ResourceNames.UI_RasHelper_TimeoutShowHelp, ResourceNames.Common_Error,
				MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
			{
				return;
			}

			if (RetryRequested != null)
			{
				RetryRequested(this, EventArgs.Empty);
			}
		}

		private void ShowSoftEtherConflictMessage()
		{
			GetContext().GetMessageBoxService().ShowMessageBox(ResourceNames.ConnectManager_SoftEtherConflictedInstallation_Text, ResourceNames.Common_Warning,
				MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}
	}
}
