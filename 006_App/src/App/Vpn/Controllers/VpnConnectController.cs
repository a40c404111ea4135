/*
 * Keeps the SoftEther VPN component up to date. Handlers on the connect manager, user settings and
 * service channel call StartSoftEtherUpdate, which runs at most one background task at a time.
 * That task fetches an archive, compares its Sha256 with the saved version and, if they differ,
 * asks the service connection to install it. IsBusy stays set until the service raises its updated
 * event, and that event also saves the version. The stopwatch is restarted on a matching hash or a
 * reported update, and it limits account-change rechecks to one every 8 hours.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using App.Busy;
using App.ConnectionEvents;
using App.Eventing;
using App.Logging;
using App.Logging.Levels;
using App.Navigation.Context;
using App.Servers;
using App.Vpn;
using App.VpnClient;
using Archives;
using Core.Services;
using Calmedor.ComLib;
using Calmedor.Configuration;

namespace App.Vpn.Controllers
{
	internal class VpnConnectController : LoggedServiceBase, IBusyNotifier
	{
		/// <summary>
		/// Non-null while an update task runs; read and written only under softEtherUpdateLock.
		/// </summary>
		private Task SoftEtherUpdateTask;

		private readonly object softEtherUpdateLock = new object();

		private bool isBusy;

		/// <summary>
		/// Stays null until the first hash match or reported update, so the first account change is
		/// never held back by it.
		/// </summary>
		private Stopwatch IsBusyElapsedStopwatch;

		private EventHandler<bool> isBusyChanged;

		/// <summary>
		/// Watches connects (an update after a working connect, a forced one after a failed one),
		/// account changes (a recheck every 8 hours) and the service channel (the update's result).
		/// </summary>
		public VpnConnectController(IClientServices appContext) : base(appContext, nameof(VpnConnectController))
		{
			appContext.ConnectManager.ConnectionStateChanged += OnConnectionStateChanged;
			appContext.AppSettings.Settings.AddUserInfoChanged(OnServerDetailsChanged);
			appContext.ServiceInterface.AddConnectionHandler(OnConnectionChanged);
		}

		public bool IsBusy
		{
			get
			{
				return isBusy;
			}
			private set
			{
				// Handlers run only on a real change, possibly on the update task's thread-pool
				// thread.
				if (value != isBusy)
				{
					isBusy = value;
					this.isBusyChanged?.Invoke(this, value);
				}
			}
		}

		public void AddIsBusyChangedHandler(EventHandler<bool> e)
		{
			// Lock-free add: the new delegate is published only if the field still holds the
			// snapshot it was built from, otherwise the loop retries with the value seen, so
			// concurrent adds are not lost.
			EventHandler<bool> eventHandler = this.isBusyChanged;
			EventHandler<bool> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<bool> value = (EventHandler<bool>)Delegate.Combine(eventHandler2, e);
				eventHandler = Interlocked.CompareExchange<EventHandler<bool>>(ref isBusyChanged, value, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}

		public void RemoveIsBusyChangedHandler(EventHandler<bool> e)
		{
			// Same retry loop as the add; removing a handler that was never added leaves the list
			// unchanged.
			EventHandler<bool> eventHandler = this.isBusyChanged;
			EventHandler<bool> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<bool> value = (EventHandler<bool>)Delegate.Remove(eventHandler2, e);
				eventHandler = Interlocked.CompareExchange<EventHandler<bool>>(ref isBusyChanged, value, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}

		private void OnConnectionStateChanged(object sender, ConnectionStateEventArgs args)
		{
			DisconnectReason? disconnectReason = args.GetDisconnectReason();
			if (disconnectReason == DisconnectReason.NoWorkingMethods)
			{
				// Clearing the saved version makes the hash check fail, so the archive is
				// reinstalled even if it is unchanged.
				GetAppContext().AppSettings.Settings.SoftEtherVpnSettings.SavedUpdateVersion = null;
				GetAppContext().AppSettings.Save();
				StartSoftEtherUpdate(true);
				return;
			}
			// Any state other than Connected that lacks this reason is ignored.
			if (args.GetState() != ConnectionState.Connected)
			{
				return;
			}
			if (GetAppContext().AppSettings.Settings.SoftEtherVpnSettings.SavedUpdateVersion == null)
			{
				GetLogger().Info(string.Format(ResourceLoader.StringResources.GetString(22834), 3));
				// Example: a connect with no saved version logs, waits three minutes, then updates
				// only if still connected.
				Task.Run(() => UpdateWhenStillConnectedAsync());
			}
		}

		private void StartSoftEtherUpdate(bool reconnect)
		{
			// Only one update task may run at a time; the field is cleared in the finally block,
			// including after a failure. The lock makes that finally wait until the field holds
			// the task.
			lock (softEtherUpdateLock)
			{
			if (SoftEtherUpdateTask != null)
			{
				return;
			}
			// A request that arrives while an install is pending is dropped, not queued, including
			// a forced one.
			if (IsBusy)
			{
				return;
			}
			SoftEtherUpdateTask = Task.Run(delegate
			{
				try
				{
					ArchiveInfo archiveInfo = GetAppContext().GetClientSession().GetSoftEtherArchive();
					if (archiveInfo == null)
					{
						// No archive means nothing to install; the finally block still clears the
						// task field.
						return;
					}
					if (archiveInfo.Sha256 == GetAppContext().AppSettings.Settings.SoftEtherVpnSettings.SavedUpdateVersion)
					{
						// A matching hash restarts the 8-hour window without contacting the
						// service.
						IsBusyElapsedStopwatch = Stopwatch.StartNew();
						return;
					}
					GetLogger().Debug(ResourceLoader.StringResources.GetString(33054));
					// Busy stays true until the service raises the updated event, or is cleared
					// again when the call that begins the update throws.
					IsBusy = true;
					try
					{
						GetAppContext().ServiceInterface.Connection.BeginUpdateSoftEtherVpn(archiveInfo.Archive, archiveInfo.Sha256);
					}
					catch
					{
						IsBusy = false;
						throw;
					}
					// Reconnects only if still disconnected, to the last server and IP over
					// SoftEther.
					if (reconnect && GetAppContext().ConnectManager.GetConnectionState() == ConnectionState.Disconnected)
					{
						IVpnClient vpnClient = GetAppContext().ConnectManager;
						vpnClient.ConnectAsync(vpnClient.GetConnectedServer(), vpnClient.GetVpnIpAddress(), VpnProtocol.SoftEther, false, 200, 0);
					}
					GetLogger().Debug(ResourceLoader.StringResources.GetString(33108));
				}
				catch (Exception ex)
				{
					GetLogger().Error(ResourceLoader.StringResources.GetString(33162), ex);
				}
				finally
				{
					lock (softEtherUpdateLock)
					{
						SoftEtherUpdateTask = null;
					}
				}
			});
			}
		}

		private void OnServerDetailsChanged(object sender, ServerDetails serverDetails)
		{
			if (!serverDetails.CanConnect)
			{
				return;
			}
			// A null stopwatch makes the lifted comparison false, so the update proceeds. At 7.5
			// hours this returns; at 8 or more it continues.
			if (IsBusyElapsedStopwatch?.Elapsed.TotalHours < 8.0)
			{
				return;
			}
			StartSoftEtherUpdate(false);
		}

		private void OnConnectionChanged(object sender, ValuePairEventArgs<IVpnConnection> args)
		{
			IVpnConnection oldConnection = args.GetFirst();
			if (oldConnection != null)
			{
				// Moving the handler to the current connection means updated events come only from
				// it.
				oldConnection.SoftEtherVpnUpdated -= new EventHandler<string>(OnSoftEtherVpnUpdated);
			}
			IVpnConnection newConnection = args.GetSecond();
			if (newConnection != null)
			{
				newConnection.SoftEtherVpnUpdated += new EventHandler<string>(OnSoftEtherVpnUpdated);
			}
		}

		private void OnSoftEtherVpnUpdated(object sender, string version)
		{
			GetLogger().Debug(ResourceLoader.StringResources.GetString(22926) + (version ?? ResourceLoader.StringResources.GetString(22990)));
			// A null version is logged with fallback text and saves nothing, but busy is still
			// cleared so later updates can start.
			if (version != null)
			{
				GetAppContext().AppSettings.Settings.SoftEtherVpnSettings.SavedUpdateVersion = version;
				GetAppContext().AppSettings.Save();
				IsBusyElapsedStopwatch = Stopwatch.StartNew();
			}
			IsBusy = false;
		}

		private async Task UpdateWhenStillConnectedAsync()
		{
			await Task.Delay(TimeSpan.FromMinutes(3.0));
			if (GetAppContext().ConnectManager.GetConnectionState() == ConnectionState.Connected)
			{
				StartSoftEtherUpdate(false);
			}
		}
	}
}
