/*
 * Wraps blocking calls on a HostOptions instance in async methods that run on the thread pool and
 * turn failures into false or null results. Login checks credentials through qgQN82xsdQ and then
 * saves the user and related values into AppConfiguration. Connect and reconnect both read the
 * machine id, pass it to zZGNMyyhPR with retries, wait, poll a second HostOptions call, and then
 * start an unawaited background loop on S6DNXkHAu6. Reconnect then passes the ServerEntry it
 * receives into the login path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common.Logging;

namespace Authentication
{
	internal class VpnAccountService : ServiceBase
	{
		private readonly HostOptions spManager;

		private readonly MachineIdentity vpnManager;

		private readonly AppConfiguration appSettings;

		private readonly Logger logger = new Logger("Reconnect");

		/// <summary>
		/// Each dependency is required, and a null argument throws ArgumentNullException naming
		/// that parameter.
		/// </summary>
		public VpnAccountService(HostOptions spmanager, MachineIdentity vpnmanager, AppConfiguration settings)
		{
			spManager = spmanager ?? throw new ArgumentNullException("spmanager");
			vpnManager = vpnmanager ?? throw new ArgumentNullException("vpnmanager");
			appSettings = settings ?? throw new ArgumentNullException("settings");
		}

		public async Task<ServerInfo> GetConfigAsync()
		{
			return await Task.Run(() => FetchConfig());
		}

		public async Task<ServerInfo> GetServerAsync()
		{
			return await Task.Run(() => FetchServer());
		}

		/// <summary>
		/// Any exception from login_task is logged with ErrorWithSentry and reported as false, so
		/// callers learn of failure only through the return value.
		/// </summary>
		public async Task<bool> LoginAsync(string user, string password)
		{
			return await Task.Run(() =>
			{
				try
				{
					return login_task(user, password);
				}
				catch (Exception ex)
				{
					((ILogger)logger).ErrorWithSentry(GetString(25468), ex, null, null);
					return false;
				}
			});
		}

		public async Task<bool> ConnectAsync(string action)
		{
			return await Task.Run(() =>
			{
				try
				{
					return connect_task(action);
				}
				catch (Exception ex)
				{
					logger.Error(GetString(25494), ex);
					return false;
				}
			});
		}

		/// <summary>
		/// Succeeds only if login_retry_task returns an entry and logging in with its Username and
		/// ThCa1v1CUe succeeds. Either failure is thrown here and caught below, so it is logged
		/// once and returns false.
		/// </summary>
		public async Task<bool> ReconnectAsync(string action)
		{
			return await Task.Run(() =>
			{
				try
				{
					ServerEntry entry = login_retry_task(action);
					if (entry == null)
					{
						throw new Exception(GetString(25548));
					}
					if (!login_task(entry.Username, entry.ThCa1v1CUe))
					{
						throw new Exception(GetString(25468));
					}
					return true;
				}
				catch (Exception ex)
				{
					logger.Error(GetString(25548), ex);
					return false;
				}
			});
		}

		private bool login_task(string user, string password)
		{
			// A whitespace-only password is accepted, but a blank user is not.
			if (string.IsNullOrWhiteSpace(user))
			{
				return false;
			}
			if (string.IsNullOrEmpty(password))
			{
				return false;
			}
			if (!spManager.qgQN82xsdQ(user, password))
			{
				return false;
			}

			// Settings change only after qgQN82xsdQ accepts the credentials, and Save runs last so
			// all three values are stored together.
			appSettings.Settings.KsTtY1yPi8 = spManager.GyLNrSsgbY();
			appSettings.Settings.Username = user;
			appSettings.f7iV2QbcTj().MXwmcLKVLY(password);
			appSettings.Save();

			logger.Debug("Sending user-id to VPN manager:" + user);
			return true;
		}

		private ServerEntry login_retry_task(string action)
		{
			if (!TryReadMachineId(out string machineId))
			{
				return null;
			}
			if (!Reconnect_VPN(machineId, action, false, out string passwordForRetry))
			{
				return null;
			}

			// Worst case: four 5 s pauses in Reconnect_VPN, this 2 s wait, and four more 5 s
			// pauses below come to about 42 s, plus the time the calls take.
			Thread.Sleep(2000);

			ServerEntry entry = null;
			for (int attempt = 0; attempt < 5; attempt++)
			{
				if (attempt > 0)
				{
					Thread.Sleep(5000);
				}
				entry = spManager.MkSNYHS3GR(passwordForRetry);
				if (entry != null)
				{
					break;
				}
			}

			// Runs even when every poll returned null.
			retry_in_background(passwordForRetry);
			return entry;
		}

		private bool connect_task(string action)
		{
			if (!TryReadMachineId(out string machineId))
			{
				return false;
			}
			// Differs from login_retry_task only in passing true for withReconnect and polling
			// ov1N1CWxQT.
			if (!Reconnect_VPN(machineId, action, true, out string passwordForRetry))
			{
				return false;
			}

			Thread.Sleep(2000);

			bool success = false;
			for (int attempt = 0; attempt < 5; attempt++)
			{
				if (attempt > 0)
				{
					Thread.Sleep(5000);
				}
				success = spManager.ov1N1CWxQT(passwordForRetry);
				if (success)
				{
					break;
				}
			}

			retry_in_background(passwordForRetry);
			return success;
		}

		/// <summary>
		/// Exceptions from GetMachineId are swallowed, so the callers return without logging
		/// anything.
		/// </summary>
		private bool TryReadMachineId(out string retryKey)
		{
			try
			{
				retryKey = vpnManager.GetMachineId();
				return true;
			}
			catch (Exception)
			{
				retryKey = null;
				return false;
			}
		}

		/// <summary>
		/// The password parameter receives the machine id. After five null results the method
		/// returns false with passwordForRetry null.
		/// </summary>
		private bool Reconnect_VPN(string password, string action, bool withReconnect, out string passwordForRetry)
		{
			passwordForRetry = null;
			for (int attempt = 0; attempt < 5; attempt++)
			{
				if (attempt > 0)
				{
					Thread.Sleep(5000);
				}
				passwordForRetry = spManager.zZGNMyyhPR(action, password, withReconnect);
				if (passwordForRetry != null)
				{
					break;
				}
			}
			return passwordForRetry != null;
		}

		private void retry_in_background(string password)
		{
			// Not awaited, so the caller returns at once. The loop stops at the first true or
			// after five tries.
			Task.Run(() =>
			{
				for (int attempt = 0; attempt < 5; attempt++)
				{
					if (attempt > 0)
					{
						Thread.Sleep(5000);
					}
					if (spManager.S6DNXkHAu6(password))
					{
						return;
					}
				}
			});
		}

		private ServerInfo FetchConfig()
		{
			ServerInfo result;
			try
			{
				result = spManager.YZ0NieZSC6();
			}
			catch (Exception ex)
			{
				logger.Error(GetString(13414), ex);
				result = null;
			}
			return result;
		}

		private ServerInfo FetchServer()
		{
			ServerInfo result;
			try
			{
				result = spManager.XXSNdnODeO();
			}
			catch (Exception ex)
			{
				logger.Error(GetString(13414), ex);
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Looks up a resource message by its numeric id.
		/// </summary>
		private static string GetString(int id)
		{
			return ResourceHost.ResourceLoader.GetString(id);
		}
	}
}
