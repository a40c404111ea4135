/*
 * Looks up public IP info with retries, passes the result to StatusChanged subscribers, and, when
 * the VPN client is Connected but the result's IsConnected is false, sends a warning to the Sentry
 * logger and disconnects. The warning carries connection details and diagnostic command output.
 * SetRefreshInterval drives the whole flow, and ReportLeak and GetDiagnosticCommands serve only
 * it. The client, session and log service are read from the app context on each access.
 */
namespace ConnectionWatch
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using App.VpnClient;

	using Calmedor.ComLib;
	using Calmedor.Common;
	using Calmedor.Common.Sentry;
	using App.Logging;
	using Core.Services;
	using IpTracking;
	using ResourceLoader;

	class ConnectionWatcher : LoggedServiceBase, IIpFetcher
	{
		/// <summary>
		/// The number of look-ups, and the wait in milliseconds before each look-up after the
		/// first; the caller's delay is used only before the first.
		/// </summary>
		private readonly int maxAttempts;
		private readonly int retryDelay;

		/// <summary>
		/// Up to three look-ups of the public IP, five seconds apart.
		/// </summary>
		public ConnectionWatcher(App.Navigation.Context.IClientServices appContext) : base(appContext, nameof(ConnectionWatcher))
		{
			maxAttempts = 3;
			retryDelay = 5000;
		}

		private IVpnClient ConnectManager
		{
			get
			{
				return this.GetAppContext().ConnectManager;
			}
		}

		private App.Logging.Levels.IClientSession API
		{
			get
			{
				return this.GetAppContext().GetClientSession();
			}
		}

		private ILogService ServiceInterface
		{
			get
			{
				return this.GetAppContext().ServiceInterface;
			}
		}

		public event EventHandler<IpInfo> StatusChanged;

		public void AddStatusChanged(EventHandler<IpInfo> handler)
		{
			StatusChanged += handler;
		}

		public void RemoveStatusChanged(EventHandler<IpInfo> handler)
		{
			StatusChanged -= handler;
		}

		/// <summary>
		/// Blocks the calling thread. With delay 0, the look-ups run at 0, 5 and 10 seconds; with
		/// delay 2000, they run at 2, 7 and 12 seconds.
		/// </summary>
		public void SetRefreshInterval(int delay)
		{
			IpInfo ipInfo = null;
			int attempts = this.maxAttempts;
			while (attempts-- > 0)
			{
				if (delay > 0)
				{
					Thread.Sleep(delay);
				}
				if (delay != this.retryDelay)
				{
					delay = this.retryDelay;
				}
				// An active tunnel, or a connect or disconnect in progress, ends the method
				// without raising StatusChanged.
				if (this.ConnectManager.IsTunnelActive())
				{
					return;
				}
				if (this.ConnectManager.GetConnectionState() == ConnectionState.Connecting)
				{
					return;
				}
				if (this.ConnectManager.GetConnectionState() == ConnectionState.Disconnecting)
				{
					return;
				}
				ipInfo = this.API.GetIpInfo();
				if (ipInfo != null)
				{
					break;
				}
				// While connected, a failed look-up flushes the ARP cache before the next try; a
				// flush failure is only logged.
				if (this.ConnectManager.GetConnectionState() == ConnectionState.Connected)
				{
					try
					{
						this.GetLogger().Debug(StringResources.GetString(19862));
						this.ServiceInterface.GetNetwork().FlushArpCache();
					}
					catch (Exception ex)
					{
						this.GetLogger().Error(StringResources.GetString(19960), ex);
					}
				}
			}

			// Copying the delegate keeps it from turning null between the check and the call.
			// Subscribers get null when every look-up failed.
			EventHandler<IpInfo> handler = this.StatusChanged;
			if (handler != null)
			{
				handler(this, ipInfo);
			}
			if (ipInfo == null)
			{
				return;
			}
			if (this.ConnectManager.GetConnectionState() != ConnectionState.Connected)
			{
				return;
			}
			// The report and disconnect happen only when the look-up succeeded while Connected and
			// reported IsConnected as false.
			if (ipInfo.IsConnected)
			{
				return;
			}
			this.GetLogger().Debug(string.Format(StringResources.GetString(20008), ipInfo.IsConnected, ipInfo.CountryCode));
			this.ReportLeak(ipInfo);
			this.ConnectManager.Disconnect(false);
		}

		private void ReportLeak(IpInfo ipInfo)
		{
			LogEntry entry = new LogEntry { Message = StringResources.GetString(20110) };
			entry.Level = LogLevel.Warning;

			Dictionary<string, string> data = new Dictionary<string, string>
			{
				[StringResources.GetString(20164)] = ipInfo.Ip,
				[StringResources.GetString(20176)] = ipInfo.CountryCode
			};
			data[StringResources.GetString(20206)] = this.ConnectManager.GetProtocol().ToString();
			data[StringResources.GetString(20226)] = this.ConnectManager.GetConnectedServer();
			data[StringResources.GetString(20242)] = this.ServiceInterface.Connection.RemoteAddress().ToString();

			foreach (NameValuePair command in GetDiagnosticCommands())
			{
				ProcessStartOutput output = ProcessHelper.Start(command.Name, command.Value, null);
				if (output.Exception != null)
				{
					this.GetLogger().Warn(StringResources.GetString(20264) + command.Name + StringResources.GetString(20298) + output.Exception.Message);
				}
				else
				{
					// Add throws on an existing key, so command names must differ from each other
					// and from the five fixed keys; a failed command is left out.
					data.Add(command.Name, output.Output);
				}
			}

			SentryLogger.Me.EnqueueLogEntry(entry, data);
		}

		/// <summary>
		/// Yields three pairs lazily; Name is the first and Value the second argument to
		/// ProcessHelper.Start.
		/// </summary>
		private static IEnumerable<NameValuePair> GetDiagnosticCommands()
		{
			yield return new NameValuePair
			{
				Name = StringResources.GetString(32098),
				Value = StringResources.GetString(32118)
			};
			yield return new NameValuePair
			{
				Name = StringResources.GetString(32130),
				Value = StringResources.GetString(32148)
			};
			yield return new NameValuePair
			{
				Name = StringResources.GetString(32156),
				Value = StringResources.GetString(32170)
			};
		}

		private class NameValuePair
		{
			public string Name { get; set; }

			public string Value { get; set; }
		}
	}
}
