/*
 * Keeps account and server data current by running a background probe loop that fetches
 * credentials, account details, network lists, messages and plan stats in turn, then raises
 * ConnectionInfoChanged with a ServerSnapshot. SetConnectionState starts the loop on a pool thread
 * with a fresh ProbeState. Cancel and RetryReachApi stop or restart the loop through the shared
 * CancellationTokenSource in m_forceStopServiceTask and the m_retryReachApi flag. Each step
 * reports progress or failure through NoDataReasonRaised. A separate hourly loop calls
 * SetConnectionState again once the last probe start is over a day old.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using App.ConnectionStatus;
using App.Credentials;
using App.Http;
using App.Logging.Levels;
using App.Navigation.Context;
using App.Servers;
using App.Sharing;
using Core.Services;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Core;
using Calmedor.Core.Backend.Api;
using Calmedor.GUI.Core;
using ResourceLoader;

namespace Connectivity
{
	internal class ConnectionMonitor : LoggedServiceBase, IConnectionStatusViewModel
	{
		/// <summary>
		/// Holds a CancellationTokenSource typed as object and cast at each use; it is replaced on
		/// each SetConnectionState and on retry, and its wait handle doubles as the interruptible
		/// sleep between attempts.
		/// </summary>
		private object m_forceStopServiceTask;
		/// <summary>
		/// Task running ProbeState.RunCheckLoop, which Cancel waits on.
		/// </summary>
		private object m_cachedTryAgainActionTask;
		/// <summary>
		/// Read by the loop after it wakes: when set, the loop clears it and swaps in a new source,
		/// so the wake-up means "retry now" instead of "stop".
		/// </summary>
		private bool m_retryReachApi;
		/// <summary>
		/// Set when a probe starts; the periodic check compares it against a 24-hour limit.
		/// </summary>
		private DateTime m_lastApiPingTime;

		public event EventHandler<NoDataReason> NoDataReasonRaised;

		public event EventHandler<ServerSnapshot> ConnectionInfoChanged;

		/// <summary>
		/// Starts the hourly check that reloads the account data once it is a day old.
		/// </summary>
		public ConnectionMonitor(IClientServices appContext) : base(appContext, nameof(ConnectionMonitor))
		{
			var periodicCheck = new PeriodicCheckContext { appSettings = appContext, monitor = this };
			Task.Run(periodicCheck.RunPeriodicCheckAsync);
		}

		/// <summary>
		/// waitTime becomes RetryCount and is used as a delay in milliseconds before the first
		/// attempt; resetSettings clears cached requests and saves settings before probing.
		/// </summary>
		public void SetConnectionState(bool resetSettings, bool suppressLog, int waitTime = 0)
		{
			ProbeState state = new ProbeState();
			state.monitor = this;
			state.RetryCount = waitTime;
			state.SuppressLog = suppressLog;
			GetLogger().Debug(string.Format(StringResources.GetString(15780), resetSettings, state.SuppressLog, state.RetryCount));
			m_lastApiPingTime = DateTime.Now;
			state.LastNoDataReason = NoDataReason.None;
			// A new source is needed because an earlier Cancel would otherwise make the new loop
			// return on its first pass.
			m_forceStopServiceTask = new CancellationTokenSource();
			if (resetSettings)
			{
				GetAppContext().AppSettings.Settings.CachedRequests.Clear();
				GetAppContext().AppSettings.Save();
			}
			m_cachedTryAgainActionTask = Task.Run(new Action(state.RunCheckLoop));
		}

		public void Cancel()
		{
			GetLogger().Debug(StringResources.GetString(15854));
			m_retryReachApi = false;
			Try.Catch(() => ((CancellationTokenSource)m_forceStopServiceTask).Cancel());
			// The Cancel above also wakes the loop from its wait, so this Wait does not sit out a
			// pause of up to five minutes.
			Try.Catch(() => ((Task)m_cachedTryAgainActionTask).Wait());
		}

		public void RetryReachApi()
		{
			GetLogger().Debug(StringResources.GetString(15870));
			// The flag is set before cancelling so the loop sees it when the wait handle wakes it,
			// and it runs the next attempt at once.
			m_retryReachApi = true;
			Try.Catch(() => ((CancellationTokenSource)m_forceStopServiceTask).Cancel());
		}

		private sealed class PeriodicCheckContext
		{
			public IClientServices appSettings;
			public ConnectionMonitor monitor;

			internal async Task RunPeriodicCheckAsync()
			{
				TimeSpan interval = new TimeSpan(0, 1, 0, 0);
				TimeSpan maxAge = new TimeSpan(0, 24, 0, 0);
				while (true)
				{
					await Task.Delay(interval);
					// A new probe starts only when HasChanges is true, the connection state is
					// default and no tunnel is active.
					if (!appSettings.AppSettings.HasChanges())
					{
						continue;
					}
					if (appSettings.ConnectManager.GetConnectionState() != default(ConnectionState))
					{
						continue;
					}
					if (appSettings.ConnectManager.IsTunnelActive())
					{
						continue;
					}
					// Example: if the last probe started 25 hours ago, 25 exceeds 24, so a probe
					// starts without clearing cached requests.
					if (monitor.m_lastApiPingTime + maxAge < DateTime.Now)
					{
						monitor.GetLogger().Debug(StringResources.GetString(34108));
						monitor.SetConnectionState(false, false, 0);
					}
				}
			}
		}

		private sealed class ProbeState
		{
			/// <summary>
			/// The last reason raised, which picks the next wait length and the firewall skip.
			/// </summary>
			public NoDataReason LastNoDataReason;
			public ConnectionMonitor monitor;
			public int RetryCount;
			public bool SuppressLog;

			internal void RaiseNoDataReason(NoDataReason reason)
			{
				LastNoDataReason = reason;
				EventHandler<NoDataReason> handler = monitor.NoDataReasonRaised;
				if (handler != null)
				{
					handler(monitor, reason);
				}
			}

			/// <summary>
			/// Returns true only for 403, which makes callers end the loop. Other failures return
			/// false so the loop retries. IsFailed maps to Internet, and anything else logs the
			/// request name with its status and reports ApiIsNotReachable.
			/// </summary>
			internal bool CheckResponse(IHttpStatusProvider responseObject, string requestName)
			{
				HttpStatusCode? statusCode = responseObject.GetStatusCode();
				if (statusCode == HttpStatusCode.Forbidden)
				{
					RaiseNoDataReason(NoDataReason.TokenError);
					return true;
				}
				if (responseObject.IsFailed())
				{
					RaiseNoDataReason(NoDataReason.Internet);
					return false;
				}
				string statusText = responseObject.GetStatusCode().HasValue
					? string.Format(StringResources.GetString(31002), responseObject.GetStatusCode())
					: string.Empty;
				monitor.GetLogger().Warn(string.Concat(StringResources.GetString(30922), requestName, StringResources.GetString(30996), statusText));
				RaiseNoDataReason(NoDataReason.ApiIsNotReachable);
				return false;
			}

			internal void RunCheckLoop()
			{
				if (RetryCount > 0)
				{
					Thread.Sleep(RetryCount);
				}
				// The first pass skips the wait so the first attempt runs at once.
				bool skipWait = true;
				while (true)
				{
					if (!skipWait)
					{
						// Waits 300000 ms (five minutes) after ApiIsNotReachable and 1000 ms
						// otherwise; waiting on the token handle lets Cancel or RetryReachApi end
						// the wait early.
						int waitTime = LastNoDataReason == NoDataReason.ApiIsNotReachable ? 300000 : 1000;
						CancellationToken token = ((CancellationTokenSource)monitor.m_forceStopServiceTask).Token;
						token.WaitHandle.WaitOne(waitTime);
					}
					skipWait = false;
					if (monitor.m_retryReachApi)
					{
						monitor.m_retryReachApi = false;
						monitor.m_forceStopServiceTask = new CancellationTokenSource();
					}
					if (((CancellationTokenSource)monitor.m_forceStopServiceTask).IsCancellationRequested)
					{
						return;
					}
					IClientServices context = monitor.GetAppContext();
					// After an Internet failure, attempts are skipped in one-second steps until
					// IsFirewallActive returns true.
					if (LastNoDataReason == NoDataReason.Internet && !context.InternetConnectionChecker.IsFirewallActive())
					{
						continue;
					}

					RaiseNoDataReason(NoDataReason.ReachingApi);
					IClientSession session = context.GetClientSession();
					ResponseParser<App.Credentials.Credentials2> credentialsResponse = session.GetNotificationsAsync();
					App.Credentials.Credentials2 credentials = credentialsResponse.GetResult();
					if (credentials == null)
					{
						if (CheckResponse(credentialsResponse, StringResources.GetString(31030)))
						{
							return;
						}
						continue;
					}

					bool changed = false;
					// A server hash that differs from the stored one clears any stored password
					// and saves settings.
					if (credentials.Hash != context.AppSettings.Settings.Credentials.Hash
						&& context.AppSettings.GetConfigStore().ReadStoredPassword() != null)
					{
						context.AppSettings.GetConfigStore().StorePassword(null);
						context.AppSettings.Save();
					}
					// With SuppressLog set, storedHash is null, so details are refetched and
					// changed becomes true unless the returned hash is itself null.
					string storedHash = SuppressLog ? null : context.AppSettings.Settings.Credentials.Hash;

					ServerDetails details;
					if (credentials.Hash == storedHash)
					{
						details = (ServerDetails)context.AppSettings.Settings.ServerDetails;
					}
					else
					{
						changed = true;
						ResponseParser<ServerDetails> detailsResponse = context.GetClientSession().GetAccountDetailsAsync(context.AppSettings.Settings.LanguageCodeTwoLetter);
						details = detailsResponse.GetResult();
						if (details == null)
						{
							if (CheckResponse(detailsResponse, StringResources.GetString(24558)))
							{
								return;
							}
							continue;
						}
					}
					details.SurveyCompleted = false;

					// Stays null when no fetch happens. It also stays null when NetworkList is
					// empty; in that case networkResponse stays null and the error check below is
					// skipped.
					List<NetworkInfo> networks = null;
					if (SuppressLog || changed)
					{
						ResponseParser<List<NetworkInfo>> networkResponse = null;
						int index = 0;
						foreach (LinkInfo link in details.NetworkList)
						{
							index++;
							networkResponse = context.GetClientSession().GetNetworkInfo(link);
							List<NetworkInfo> result = networkResponse.GetResult();
							if (result == null)
							{
								break;
							}
							if (networks == null)
							{
								networks = new List<NetworkInfo>();
							}
							networks.AddRange(result);
						}
						// Only the link whose result broke the loop can leave a null result here.
						// index is its 1-based position, so a failure on the third link reports 3.
						if (networkResponse != null && networkResponse.GetResult() == null)
						{
							if (CheckResponse(networkResponse, string.Format(StringResources.GetString(31042), index)))
							{
								return;
							}
							continue;
						}
					}

					List<NetworkInfo> sharedNetworks = null;
					if (!details.HasSecondaryFlag)
					{
						IClientSession linkSession = context.GetClientSession();
						LinkInfo sharedLink = new LinkInfo();
						sharedLink.IsPrivate = true;
						// The language code has '-' replaced by '_', so "en-US" becomes "en_US".
						sharedLink.Url = StringResources.GetString(31080) + context.AppSettings.Settings.LanguageCodeTwoLetter.Replace('-', '_');
						ResponseParser<List<NetworkInfo>> sharedResponse = linkSession.GetNetworkInfo(sharedLink);
						sharedNetworks = sharedResponse.GetResult();
						if (sharedNetworks == null)
						{
							if (CheckResponse(sharedResponse, StringResources.GetString(31122)))
							{
								return;
							}
							continue;
						}
					}

					List<Message> messages = null;
					// Messages are fetched only when details were refetched; otherwise the
					// snapshot gets null.
					if (changed)
					{
						ResponseParser<List<Message>> messagesResponse = context.GetClientSession().GetMessagesAsync();
						messages = messagesResponse.GetResult();
						if (messages == null)
						{
							if (CheckResponse(messagesResponse, StringResources.GetString(24678)))
							{
								return;
							}
							continue;
						}
					}

					BandwidthStats stats;
					// Without HasTertiaryFlag no plan request is made and an empty BandwidthStats
					// is used.
					if (details.HasTertiaryFlag)
					{
						ResponseParser<BandwidthStats> planResponse = context.GetClientSession().GetPlanAsync();
						stats = planResponse.GetResult();
						if (stats == null)
						{
							if (CheckResponse(planResponse, StringResources.GetString(24628)))
							{
								return;
							}
							continue;
						}
					}
					else
					{
						stats = new BandwidthStats();
					}

					EventHandler<ServerSnapshot> handler = monitor.ConnectionInfoChanged;
					if (handler != null)
					{
						handler(monitor, new ServerSnapshot(credentials, details, networks, sharedNetworks, stats, messages));
					}
					// Raising None after the snapshot marks success, and the loop ends after one
					// full pass.
					RaiseNoDataReason(NoDataReason.None);
					return;
				}
			}
		}
	}
}
