/*
 * Holds the per-attempt state that ConnectToServer shares with a background monitoring loop: the
 * owning connection, its VPN configuration, the virtual adapter and a cached delegate. After the
 * account connect is issued, ConnectWithRetry polls the command client's account status every 200
 * ms for as long as the client stays connected. If the session has stopped, it reads a log file to
 * choose a disconnect reason. If the status shows the awaited state, it waits for the adapter to
 * get an address, registers the adapter and raises Connected. OnProcessExited is attached to the
 * client's Exited event, reports Disconnected and then schedules temp-file cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using NetworkAdapters;
using Paths;
using Protocols;
using Resources;
using Tunneling;

namespace VpnClient
{
	internal partial class SoftEtherConnection
	{
		/// <summary>
		/// ConnectToServer assigns Owner before anything here runs and assigns Config before the
		/// adapter is set up. Adapter is assigned just before ConnectWithRetry is started.
		/// </summary>
		private sealed class ConnectContext
		{
			public SoftEtherConnection Owner;

			public SoftEtherVpnConfiguration Config;

			public NetworkAdapter Adapter;

			/// <summary>
			/// Caches a delegate to NotifyStatus on first use, so later Connected transitions reuse
			/// one Action instance.
			/// </summary>
			public Action RetryAction;

			internal void OnProcessExited(object sender, EventArgs e)
			{
				// disconnectReason is null when nobody asked for the disconnect; in that case -1
				// is reported, the same value the monitoring loop uses for unexplained drops.
				this.Owner.OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) {
					DisconnectReason = this.Owner.disconnectReason.GetValueOrDefault((DisconnectReason)(-1))
				});
				// Cleanup runs on the thread pool so the Exited handler returns at once; its
				// delegate is cached in a static field the first time.
				Task.Run(TempFileCleaner.CleanupAction ?? (TempFileCleaner.CleanupAction = TempFileCleaner.Instance.DeleteTempFiles));
			}

			internal void WriteServerCertificateFile()
			{
				// The certificate file exists only for the duration of the SetOption call, because
				// it is deleted straight afterwards.
				string path = Path.Combine(AppPaths.GetDataDirectory(), StringResources.Get(30702));
				File.WriteAllText(path, this.Config.ServerCertificate);
				this.Owner.client.SetOption(this.Owner.accountName, path);
				File.Delete(path);
			}

			internal void ConnectWithRetry()
			{
				// The loop ends once the command client is no longer connected, which
				// DisconnectAccount brings about by closing the client.
				while (this.Owner.client.IsConnected)
				{
					try
					{
						Dictionary<string, string> status = this.Owner.client.AccountStatusGet(this.Owner.accountName);
						// Checked right after the blocking status call, so a disconnect requested
						// meanwhile is honoured before stale status is acted on.
						if (this.Owner.CheckDisconnectRequested())
							return;
						string sessionStatus;
						// A missing status entry, or one equal to a specific resource value, means
						// the session is no longer running.
						if (!status.TryGetValue(StringResources.Get(30736), out sessionStatus) || sessionStatus == StringResources.Get(30768))
						{
							// A stop after the connection has left Connecting is reported with
							// reason -1 and no log diagnosis.
							if (this.Owner.GetState() != ConnectionState.Connecting)
							{
								this.Owner.BeginDisconnect((DisconnectReason)(-1));
								return;
							}
							string logPath = Path.Combine(AppPaths.GetDataDirectory(), StringResources.Get(30788), string.Format(StringResources.Get(30812), (object)DateTime.Now));
							if (!File.Exists(logPath))
							{
								this.Owner.GetLogger().Warn(StringResources.Get(30862) + logPath);
								this.Owner.BeginDisconnect((DisconnectReason)(-1));
								return;
							}
							string startMarker = StringResources.Get(30928) + this.Owner.accountName + StringResources.Get(31032);
							string errorMarker = StringResources.Get(31064) + this.Owner.accountName + StringResources.Get(31116);
							bool sessionStarted = false;
							bool sessionFailed = false;
							// FileShare.ReadWrite lets the log be read while another process still
							// holds it open for writing.
							using (FileStream stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							using (StreamReader reader = new StreamReader(stream))
							{
								// Each start marker resets the failure flag, and an error counts
								// only after a start, so the last attempt decides. Example: start,
								// error, start means not failed; start, start, error means failed.
								while (reader.Peek() != -1)
								{
									string line = reader.ReadLine();
									if (string.IsNullOrEmpty(line))
										continue;
									if (line.Contains(startMarker))
									{
										sessionStarted = true;
										sessionFailed = false;
									}
									else if (sessionStarted && line.Contains(errorMarker))
									{
										sessionFailed = true;
									}
								}
							}
							if (sessionFailed)
								this.Owner.BeginDisconnect(DisconnectReason.ConnectionFailed);
							else
								this.Owner.BeginDisconnect((DisconnectReason)(-1));
							return;
						}
						if (this.Owner.CheckDisconnectRequested())
							return;
						// Once Connected, the polling only watches for the session stopping.
						if (this.Owner.GetState() == ConnectionState.Connected)
							return;
						if (sessionStatus.Contains(StringResources.Get(31328)))
						{
							try
							{
								this.Owner.client.AccountPasswordSet(this.Owner.accountName, "");
								Stopwatch stopwatch = Stopwatch.StartNew();
								this.Owner.GetLogger().Debug(StringResources.Get(31374));
								ICollection<IPAddress> addresses;
								// Polls every 500 ms with no timeout until the adapter has at
								// least one unicast address; it leaves early only on a disconnect
								// request.
								while (true)
								{
									this.Adapter.Refresh();
									addresses = this.Adapter.UnicastAddresses().Select(a => a.Address).ToList();
									if (addresses.Count != 0)
										break;
									Thread.Sleep(500);
									if (this.Owner.CheckDisconnectRequested())
										return;
								}
								this.Owner.GetLogger().Debug(string.Format(StringResources.Get(31430), (object)stopwatch.ElapsedMilliseconds, addresses.StringJoin()));
								// The adapter is added to the environment's list only after it has
								// an address.
								this.Owner.Connection.NetworkAdapters.Add(this.Adapter);
								Task.Run(this.RetryAction ?? (this.RetryAction = this.NotifyStatus));
							}
							catch (Exception connectException)
							{
								this.Owner.GetLogger().ErrorWithSentry(StringResources.Get(31528), connectException, null, null);
								this.Owner.BeginDisconnect(default(DisconnectReason));
								return;
							}
							// Re-checked so that Connected is not raised after a disconnect was
							// requested during the address wait.
							if (this.Owner.CheckDisconnectRequested())
								return;
							this.Owner.OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Connected));
						}
					}
					catch (Exception exception)
					{
						// Any other failure in a polling round is logged, and polling continues
						// after the usual 200 ms pause.
						this.Owner.GetLogger().Error(StringResources.Get(31580), exception);
					}
					Thread.Sleep(200);
				}
			}

			/// <summary>
			/// Starts the launcher's process, with retries, passing the adapter GUID as its
			/// argument and logging at Info level.
			/// </summary>
			internal void NotifyStatus()
			{
				this.Owner.launcher.StartProcessWithRetry((string) this.Adapter.AdapterGuid(),
					LogSeverity.Info, LogCategory.SoftEther);
			}
		}
	}
}
