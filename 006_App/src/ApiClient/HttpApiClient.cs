/*
 * Wraps a backend HTTP API in typed calls, each of which builds an ApiRequest describing its
 * operation path, name, auth need, body and parser, and hands it to Send. Send turns that
 * description into an HttpWebRequest against the session endpoint, pins the server certificate
 * through ValidateServerCertificate, parses the response, and falls back to cached results on
 * failure. A 403 triggers one re-login with stored credentials and one resend, and a connection
 * failure may be resent once more through the feature toggle. The session token, response cache,
 * request-to-endpoint map and WinINet-cached URL list are shared across all calls and are
 * thread-safe collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using App.Accounts;
using App.Errors;
using App.Events;
using App.Features;
using App.Firewall;
using App.Logging.Levels;
using App.Messaging;
using App.Navigation.Context;
using App.Servers;
using App.Sharing;
using Archives;
using Certificates;
using Configuration;
using Core.Services;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Sentry;
using Newtonsoft.Json;
using Notices2;
using Releases;
using Templates;

namespace ApiClient
{
	internal class HttpApiClient : LoggedServiceBase, IClientSession, IStatusEventSource
	{
		[DllImport("wininet.dll", EntryPoint = "DeleteUrlCacheEntry", SetLastError = true)]
		private static extern void DeleteUrlCacheEntry(string url);

		/// <summary>
		/// Read through the app context on every access, so a replaced settings object is picked up
		/// without rebuilding this client.
		/// </summary>
		private AppConfiguration.IAppConfiguration Settings
		{
			get
			{
				return this.GetAppContext().AppSettings;
			}
		}

		private IFirewallStatus InternetConnectionChecker
		{
			get
			{
				return this.GetAppContext().InternetConnectionChecker;
			}
		}

		/// <summary>
		/// Adds a handler without a lock: combines it into the current delegate and publishes it
		/// with CompareExchange, looping if another thread changed the field in between, so no
		/// concurrent subscription is lost.
		/// </summary>
		public void AddSessionChanged(EventHandler e)
		{
			EventHandler eventHandler = this.sessionChanged;
			for (;;)
			{
				EventHandler eventHandler2 = eventHandler;
				EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, e);
				eventHandler = Interlocked.CompareExchange<EventHandler>(ref this.sessionChanged, value, eventHandler2);
				if (eventHandler == eventHandler2)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Same compare-and-swap loop as AddSessionChanged, removing the handler instead; removing
		/// a handler that is not subscribed leaves the delegate unchanged.
		/// </summary>
		public void RemoveSessionChanged(EventHandler e)
		{
			EventHandler eventHandler = this.sessionChanged;
			for (;;)
			{
				EventHandler eventHandler2 = eventHandler;
				EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, e);
				eventHandler = Interlocked.CompareExchange<EventHandler>(ref this.sessionChanged, value, eventHandler2);
				if (eventHandler == eventHandler2)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Raised by ValidateServerCertificate when a pin mismatch happens on a URL other than the
		/// one checked for loginChanged; accessors use the same lock-free swap loop as the session
		/// handlers.
		/// </summary>
		public event EventHandler<CertificateErrorEventArgs> StateChanged
		{
			add
			{
				EventHandler<CertificateErrorEventArgs> eventHandler = this.stateChanged;
				for (;;)
				{
					EventHandler<CertificateErrorEventArgs> eventHandler2 = eventHandler;
					EventHandler<CertificateErrorEventArgs> combined = (EventHandler<CertificateErrorEventArgs>)Delegate.Combine(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<CertificateErrorEventArgs>>(ref this.stateChanged, combined, eventHandler2);
					if (eventHandler == eventHandler2)
					{
						break;
					}
				}
			}
			remove
			{
				EventHandler<CertificateErrorEventArgs> eventHandler = this.stateChanged;
				for (;;)
				{
					EventHandler<CertificateErrorEventArgs> eventHandler2 = eventHandler;
					EventHandler<CertificateErrorEventArgs> remaining = (EventHandler<CertificateErrorEventArgs>)Delegate.Remove(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<CertificateErrorEventArgs>>(ref this.stateChanged, remaining, eventHandler2);
					if (eventHandler == eventHandler2)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Subscribes to pin-mismatch reports for requests whose URL contains the operation string
		/// GetExpirationDate uses; same lock-free loop as above.
		/// </summary>
		public void AddLoginChanged(EventHandler<CertificateErrorEventArgs> e)
		{
			EventHandler<CertificateErrorEventArgs> eventHandler = this.loginChanged;
			for (;;)
			{
				EventHandler<CertificateErrorEventArgs> eventHandler2 = eventHandler;
				EventHandler<CertificateErrorEventArgs> value = (EventHandler<CertificateErrorEventArgs>)Delegate.Combine(eventHandler2, e);
				eventHandler = Interlocked.CompareExchange<EventHandler<CertificateErrorEventArgs>>(ref this.loginChanged, value, eventHandler2);
				if (eventHandler == eventHandler2)
				{
					break;
				}
			}
		}

		public void RemoveLoginChanged(EventHandler<CertificateErrorEventArgs> e)
		{
			EventHandler<CertificateErrorEventArgs> eventHandler = this.loginChanged;
			for (;;)
			{
				EventHandler<CertificateErrorEventArgs> eventHandler2 = eventHandler;
				EventHandler<CertificateErrorEventArgs> value = (EventHandler<CertificateErrorEventArgs>)Delegate.Remove(eventHandler2, e);
				eventHandler = Interlocked.CompareExchange<EventHandler<CertificateErrorEventArgs>>(ref this.loginChanged, value, eventHandler2);
				if (eventHandler == eventHandler2)
				{
					break;
				}
			}
		}

		public IFeatureToggle GetFeatureToggle()
		{
			return this.featureToggle;
		}

		public string GetSessionToken()
		{
			return (string)this.sessionToken;
		}

		/// <summary>
		/// Clearing responseCache only on a real change keeps results fetched under the previous
		/// token from being returned as fallbacks for the new session; setting the same token again
		/// keeps the cache.
		/// </summary>
		public void SetSessionToken(string token)
		{
			if ((string)this.sessionToken != token)
			{
				this.sessionToken = token;
				this.responseCache.Clear();
			}
		}

		public void Reset()
		{
			// Keys are copied into a list first so the WinINet cache entries can be deleted while
			// the concurrent dictionary is not being enumerated.
			using (List<string>.Enumerator enumerator = this.requestedUrls.Select((KeyValuePair<string, byte> entry) => entry.Key).ToList<string>().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					HttpApiClient.DeleteUrlCacheEntry(enumerator.Current);
				}
			}
			// Afterwards Send starts recording URLs from empty again.
			this.requestedUrls.Clear();
		}

		public Subscription GetUserAsync(string code)
		{
			// Posts the code inside a fixed prefix and suffix; no authentication header is
			// attached because requiresAuth is false.
			HttpApiClient.ApiRequest<Subscription> request = new HttpApiClient.ApiRequest<Subscription>(ResourceLoader.StringResources.GetString(23444), ResourceLoader.StringResources.GetString(23478), false);
			request.SetMethod(ResourceLoader.StringResources.GetString(23504));
			request.SetBody(ResourceLoader.StringResources.GetString(23516) + code + ResourceLoader.StringResources.GetString(23550));
			return this.Send<Subscription>(request).GetResult();
		}

		public Subscription GetTrialStatusAsync()
		{
			HttpApiClient.ApiRequest<Subscription> request = new HttpApiClient.ApiRequest<Subscription>(ResourceLoader.StringResources.GetString(23558), ResourceLoader.StringResources.GetString(23592), true);
			// Turned off so this result is never stored for fallback use after a failure.
			request.SetCacheable(false);
			ResponseParser<Subscription> result = this.Send<Subscription>(request);
			if (result.GetResult() == null)
			{
				return null;
			}
			// Stamps the result with the same string used as the operation, since the caller reads
			// Action from the returned object.
			result.GetResult().Action = ResourceLoader.StringResources.GetString(23558);
			return result.GetResult();
		}

		public TaggedText GetApiEndpoint()
		{
			// This is the base URL Send prefixes to every operation unless a request carries its
			// own endpoint.
			return this.sessionInfo;
		}

		public void SetApiEndpoint(TaggedText info)
		{
			this.sessionInfo = info;
		}

		public ArchiveInfo GetSoftEtherArchive()
		{
			// Picks one of two resource strings by OS bitness and formats it, with the constant 1,
			// into the operation path.
			string architecture = Environment.Is64BitOperatingSystem ? ResourceLoader.StringResources.GetString(23628) : ResourceLoader.StringResources.GetString(23618);
			HttpApiClient.ApiRequest<ArchiveInfo> request = new HttpApiClient.ApiRequest<ArchiveInfo>(string.Format(ResourceLoader.StringResources.GetString(23638), architecture, 1), ResourceLoader.StringResources.GetString(23698), false);
			return this.Send<ArchiveInfo>(request).GetResult();
		}

		public string PostAndReadHeader(string operation, string value, bool requiresAuth, string suffix)
		{
			HttpApiClient.ApiRequest<object> request = new HttpApiClient.ApiRequest<object>(operation, ResourceLoader.StringResources.GetString(23734), requiresAuth);
			request.SetMethod(ResourceLoader.StringResources.GetString(23504));
			// The suffix has every '-' turned into '_' before it is embedded between the value and
			// the closing string.
			request.SetBody(string.Concat(new string[]
			{
				ResourceLoader.StringResources.GetString(23516),
				value,
				ResourceLoader.StringResources.GetString(23756),
				suffix.Replace('-', '_'),
				ResourceLoader.StringResources.GetString(23550)
			}));
			// Instead of deserializing a body, this parser returns one response header as the
			// result, or null with a log entry when the response is missing or the header read
			// throws.
			request.SetResponseParser(delegate(HttpWebResponse response, Func<ILogger> logger)
			{
				if (response == null)
				{
					logger().Warn(ResourceLoader.StringResources.GetString(33268));
					return null;
				}
				try
				{
					return response.Headers[ResourceLoader.StringResources.GetString(33306)];
				}
				catch (Exception ex)
				{
					logger().Error(ResourceLoader.StringResources.GetString(33326), ex);
					return null;
				}
			});
			// One-shot call: a connection failure is not resent through the feature toggle path in
			// Send.
			request.SetRetryDisabled(true);
			return this.Send<object>(request).GetResult() as string;
		}

		public bool TryRefreshToken(string state, string message, string revision, string nonce, out string header)
		{
			HttpApiClient.ApiRequest<object> request = new HttpApiClient.ApiRequest<object>(ResourceLoader.StringResources.GetString(23784), ResourceLoader.StringResources.GetString(23828), true);
			request.SetMethod(ResourceLoader.StringResources.GetString(23504));
			// The nonce segment, with its own prefix and terminator, is left out entirely when
			// nonce is null or empty.
			request.SetBody(string.Concat(new string[]
			{
				ResourceLoader.StringResources.GetString(23888),
				state,
				ResourceLoader.StringResources.GetString(23910),
				message,
				ResourceLoader.StringResources.GetString(23942),
				revision,
				ResourceLoader.StringResources.GetString(14870),
				string.IsNullOrEmpty(nonce) ? string.Empty : (ResourceLoader.StringResources.GetString(23974) + nonce + ResourceLoader.StringResources.GetString(14870)),
				ResourceLoader.StringResources.GetString(23998)
			}));
			request.SetResponseParser(delegate(HttpWebResponse response, Func<ILogger> logger)
			{
				if (response == null)
				{
					logger().Warn(ResourceLoader.StringResources.GetString(33268));
					return null;
				}
				try
				{
					return response.Headers[ResourceLoader.StringResources.GetString(33306)];
				}
				catch (Exception ex)
				{
					logger().Error(ResourceLoader.StringResources.GetString(33326), ex);
					return null;
				}
			});
			ResponseParser<object> result = this.Send<object>(request);
			header = result.GetResult() as string;
			// The header is handed back whatever the outcome, but only a 202 Accepted status
			// counts as success; failures with no status give false.
			return result.GetStatusCode() == HttpStatusCode.Accepted;
		}

		/// <summary>
		/// Uncached and not resent on connection failure, so a failure yields null rather than an
		/// earlier result.
		/// </summary>
		public ErrorResponse GetLocations(string operation)
		{
			HttpApiClient.ApiRequest<ErrorResponse> request = new HttpApiClient.ApiRequest<ErrorResponse>(operation, ResourceLoader.StringResources.GetString(24004), false);
			request.SetRetryDisabled(true);
			request.SetCacheable(false);
			return this.Send<ErrorResponse>(request).GetResult();
		}

		public Credentials2 GetServerByName(string operation)
		{
			HttpApiClient.ApiRequest<Credentials2> request = new HttpApiClient.ApiRequest<Credentials2>(operation, ResourceLoader.StringResources.GetString(24062), false);
			request.SetRetryDisabled(true);
			request.SetCacheable(false);
			ResponseParser<Credentials2> result = this.Send<Credentials2>(request);
			// Any status other than 201 Created, including a parsed body with 200, is reported as
			// null.
			if (result.GetStatusCode() != HttpStatusCode.Created)
			{
				return null;
			}
			return result.GetResult();
		}

		public bool IsEmailRegistered(string operation)
		{
			HttpApiClient.ApiRequest<Credentials2> request = new HttpApiClient.ApiRequest<Credentials2>(operation, ResourceLoader.StringResources.GetString(24082), false);
			request.SetRetryDisabled(true);
			request.SetCacheable(false);
			// Only the status is inspected; a 201 Created means true, anything else, including a
			// failure without a response, means false.
			return this.Send<Credentials2>(request).GetStatusCode() == HttpStatusCode.Created;
		}

		public bool IsEmailValid(string operation)
		{
			HttpApiClient.ApiRequest<bool> request = new HttpApiClient.ApiRequest<bool>(operation, ResourceLoader.StringResources.GetString(24116), false);
			request.SetMethod(ResourceLoader.StringResources.GetString(24140));
			// The answer comes from the status alone: 204 NoContent gives true, any other success
			// status gives false; a WebException leaves the default false.
			request.SetResponseParser(delegate(HttpWebResponse response, Func<ILogger> logger)
			{
				if (response == null)
				{
					logger().Warn(ResourceLoader.StringResources.GetString(33268));
					return false;
				}
				return response.StatusCode == HttpStatusCode.NoContent;
			});
			request.SetRetryDisabled(true);
			return this.Send<bool>(request).GetResult();
		}

		/// <summary>
		/// Returns the whole parser so the caller can see status and exception, not just the date.
		/// </summary>
		public ResponseParser<DateTime?> GetExpirationDate(TaggedText? endpoint)
		{
			HttpApiClient.ApiRequest<DateTime?> request = new HttpApiClient.ApiRequest<DateTime?>(ResourceLoader.StringResources.GetString(16620), ResourceLoader.StringResources.GetString(24156), false);
			request.SetRetryDisabled(true);
			// When endpoint is null, Send falls back to the session endpoint from GetApiEndpoint.
			request.SetEndpoint(endpoint);
			request.SetResponseParser(delegate(HttpWebResponse response, Func<ILogger> logger)
			{
				if (response == null)
				{
					logger().Warn(ResourceLoader.StringResources.GetString(33268));
					return null;
				}
				// Only a 204 NoContent carries the date, read from a header and parsed with the
				// invariant culture; other success statuses give null.
				if (response.StatusCode == HttpStatusCode.NoContent)
				{
					DateTime time;
					string text = null;
					try
					{
						text = response.Headers[ResourceLoader.StringResources.GetString(33366)];
						time = Convert.ToDateTime(text, CultureInfo.InvariantCulture);
					}
					catch (Exception exception)
					{
						SentryLogger.Me.EnqueueException(exception, ResourceLoader.StringResources.GetString(33378), new Dictionary<string, string>
						{
							{
								ResourceLoader.StringResources.GetString(33464),
								text
							}
						}, null);
						// On a missing or unparsable header the exception and raw header text go
						// to Sentry, and the current local time is returned in place of the server
						// value.
						time = DateTime.Now;
					}
					return new DateTime?(time);
				}
				return null;
			});
			request.SetCacheable(false);
			return this.Send<DateTime?>(request);
		}

		public Notice FindServer(string name)
		{
			// The name is appended to the operation path as given, without the '-' to '_'
			// replacement other location calls use.
			HttpApiClient.ApiRequest<Dictionary<string, string>> request = new HttpApiClient.ApiRequest<Dictionary<string, string>>(ResourceLoader.StringResources.GetString(24172) + name, ResourceLoader.StringResources.GetString(24216), false);
			request.SetCacheable(false);
			ResponseParser<Dictionary<string, string>> result = this.Send<Dictionary<string, string>>(request);
			if (result.GetResult() == null)
			{
				return null;
			}
			Notice notice = new Notice();
			string title;
			// Each key is optional; a missing key leaves that part of the Notice unset instead of
			// failing.
			if (result.GetResult().TryGetValue(ResourceLoader.StringResources.GetString(24244), out title))
			{
				notice.SetTitle(title);
			}
			string subtitle;
			if (result.GetResult().TryGetValue(ResourceLoader.StringResources.GetString(24252), out subtitle))
			{
				notice.SetSubtitle(subtitle);
			}
			return notice;
		}

		public IpInfo GetIpInfo()
		{
			HttpApiClient.ApiRequest<IpInfo> request = new HttpApiClient.ApiRequest<IpInfo>(ResourceLoader.StringResources.GetString(24264), ResourceLoader.StringResources.GetString(24286), false);
			request.SetCacheable(false);
			return this.Send<IpInfo>(request).GetResult();
		}

		/// <summary>
		/// Logs in and, on success, stores the returned token through SetSessionToken, which also
		/// empties the response cache.
		/// </summary>
		public bool ValidateCredentials(string username, string password)
		{
			// Blank usernames and empty passwords return false without any network call.
			if (string.IsNullOrWhiteSpace(username))
			{
				return false;
			}
			if (string.IsNullOrEmpty(password))
			{
				return false;
			}
			string body = JsonConvert.SerializeObject(new Dictionary<string, string>
			{
				{
					ResourceLoader.StringResources.GetString(24300),
					username
				},
				{
					ResourceLoader.StringResources.GetString(24320),
					password
				}
			});
			// The request name ends with the username, so its log and cache key differ per
			// account.
			HttpApiClient.ApiRequest<AuthToken> request = new HttpApiClient.ApiRequest<AuthToken>(ResourceLoader.StringResources.GetString(24340), ResourceLoader.StringResources.GetString(24362) + username, false);
			// The only header is a SHA-1 hash of the username computed by HashValue.
			request.SetHeaders(new Dictionary<string, string>
			{
				{
					ResourceLoader.StringResources.GetString(24378),
					HttpApiClient.HashValue(username)
				}
			});
			request.SetBody(body);
			// Marked reauthenticated in advance so a 403 from this login does not make Send run
			// another login inside itself.
			request.SetReauthenticated(true);
			ResponseParser<AuthToken> result = this.Send<AuthToken>(request);
			AuthToken token = result.GetResult();
			// A missing result and a result with a null Token are both treated as a failed login.
			if (((token == null) ? null : token.Token) == null)
			{
				return false;
			}
			this.SetSessionToken(result.GetResult().Token);
			return true;
		}

		public void Logout()
		{
			HttpApiClient.ApiRequest<object> request = new HttpApiClient.ApiRequest<object>(ResourceLoader.StringResources.GetString(24394), ResourceLoader.StringResources.GetString(24428), true);
			request.SetCacheable(false);
			this.Send<object>(request);
			// The token is cleared whatever the logout call returned, which also empties the
			// response cache.
			this.SetSessionToken(null);
		}

		public ResponseParser<App.Credentials.Credentials2> GetNotificationsAsync()
		{
			HttpApiClient.ApiRequest<App.Credentials.Credentials2> request = new HttpApiClient.ApiRequest<App.Credentials.Credentials2>(ResourceLoader.StringResources.GetString(24444), ResourceLoader.StringResources.GetString(24464), true);
			return this.Send<App.Credentials.Credentials2>(request);
		}

		public ResponseParser<List<Calmedor.Core.Backend.Api.NetworkInfo>> GetNetworkInfo(LinkInfo link)
		{
			// The link decides both the path and whether an auth header is needed.
			HttpApiClient.ApiRequest<List<Calmedor.Core.Backend.Api.NetworkInfo>> request = new HttpApiClient.ApiRequest<List<Calmedor.Core.Backend.Api.NetworkInfo>>(link.Url, ResourceLoader.StringResources.GetString(24488), link.IsPrivate);
			request.SetAllowEmptyResult(true);
			// Overrides the 7000 ms default request timeout with 30 seconds.
			request.SetTimeout(30000);
			return this.Send<List<Calmedor.Core.Backend.Api.NetworkInfo>>(request);
		}

		public ResponseParser<ServerDetails> GetAccountDetailsAsync(string location)
		{
			// Dashes in the location become underscores before it is appended to the path.
			HttpApiClient.ApiRequest<ServerDetails> request = new HttpApiClient.ApiRequest<ServerDetails>(ResourceLoader.StringResources.GetString(24518) + location.Replace('-', '_'), ResourceLoader.StringResources.GetString(24558), true);
			return this.Send<ServerDetails>(request);
		}

		public ResponseParser<BandwidthStats> GetPlanAsync()
		{
			HttpApiClient.ApiRequest<BandwidthStats> request = new HttpApiClient.ApiRequest<BandwidthStats>(ResourceLoader.StringResources.GetString(24588), ResourceLoader.StringResources.GetString(24628), true);
			return this.Send<BandwidthStats>(request);
		}

		public ResponseParser<List<Calmedor.Core.Backend.Api.Message>> GetMessagesAsync()
		{
			HttpApiClient.ApiRequest<List<Calmedor.Core.Backend.Api.Message>> request = new HttpApiClient.ApiRequest<List<Calmedor.Core.Backend.Api.Message>>(ResourceLoader.StringResources.GetString(24650), ResourceLoader.StringResources.GetString(24678), true);
			// A 204 with no body becomes an empty list instead of null.
			request.SetAllowEmptyResult(true);
			return this.Send<List<Calmedor.Core.Backend.Api.Message>>(request);
		}

		public ServerMessage SignInAsync(string location, string server)
		{
			// The location is appended unchanged while the server name has '-' replaced by '_'.
			return this.Send<ServerMessage>(new HttpApiClient.ApiRequest<ServerMessage>(ResourceLoader.StringResources.GetString(24698) + location + ResourceLoader.StringResources.GetString(24728) + server.Replace('-', '_'), ResourceLoader.StringResources.GetString(24734), true)).GetResult();
		}

		public void ApplyLicense(string location)
		{
			// Shares the location-based path prefix used by SignInAsync and SelectServer, with its
			// own method and suffix.
			HttpApiClient.ApiRequest<object> request = new HttpApiClient.ApiRequest<object>(ResourceLoader.StringResources.GetString(24698) + location + ResourceLoader.StringResources.GetString(24752), ResourceLoader.StringResources.GetString(24770), true);
			request.SetMethod(ResourceLoader.StringResources.GetString(24802));
			this.Send<object>(request);
		}

		public void SelectServer(string location)
		{
			HttpApiClient.ApiRequest<object> request = new HttpApiClient.ApiRequest<object>(ResourceLoader.StringResources.GetString(24698) + location, ResourceLoader.StringResources.GetString(24812), true);
			request.SetMethod(ResourceLoader.StringResources.GetString(24802));
			// Sends a fixed body; the response is ignored, so failures are only logged inside
			// Send.
			request.SetBody(ResourceLoader.StringResources.GetString(24840));
			this.Send<object>(request);
		}

		public void SaveCredentials(string location)
		{
			HttpApiClient.ApiRequest<object> request = new HttpApiClient.ApiRequest<object>(ResourceLoader.StringResources.GetString(24698) + location, ResourceLoader.StringResources.GetString(24876), true);
			request.SetMethod(ResourceLoader.StringResources.GetString(24140));
			this.Send<object>(request);
		}

		public ReleaseInfo GetReleaseInfo()
		{
			return this.Send<ReleaseInfo>(new HttpApiClient.ApiRequest<ReleaseInfo>(ResourceLoader.StringResources.GetString(24908), ResourceLoader.StringResources.GetString(24948), false)).GetResult();
		}

		public string GetUsername()
		{
			// Null when the call fails or returns no body; otherwise only the Email property is
			// handed back.
			AccountEmail accountEmail = this.Send<AccountEmail>(new HttpApiClient.ApiRequest<AccountEmail>(ResourceLoader.StringResources.GetString(24974), ResourceLoader.StringResources.GetString(25006), true)).GetResult();
			if (accountEmail == null)
			{
				return null;
			}
			return accountEmail.Email;
		}

		public CertificateConfig GetLicenseInfo()
		{
			return this.Send<CertificateConfig>(new HttpApiClient.ApiRequest<CertificateConfig>(ResourceLoader.StringResources.GetString(25020), ResourceLoader.StringResources.GetString(25068), true)).GetResult();
		}

		public TemplateConfig GetVpnSettings()
		{
			return this.Send<TemplateConfig>(new HttpApiClient.ApiRequest<TemplateConfig>(ResourceLoader.StringResources.GetString(25110), ResourceLoader.StringResources.GetString(25154), true)).GetResult();
		}

		/// <summary>
		/// Raises sessionChanged with the caller's sender, the same event Send raises on a 410
		/// Gone.
		/// </summary>
		public void Notify(object sender)
		{
			EventHandler eventHandler = this.sessionChanged;
			if (eventHandler != null)
			{
				eventHandler(sender, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Builds the header pair Send adds to authenticated requests.
		/// </summary>
		private Tuple<string, string> GetAuthHeader(string name)
		{
			string token = this.GetSessionToken();
			if (string.IsNullOrEmpty(token))
			{
				// With no token, this throws before any network call; Send calls it outside its
				// try block, so the exception reaches the caller, carrying the request name in
				// Data.
				throw new InvalidOperationException(ResourceLoader.StringResources.GetString(25186))
				{
					Data = 
					{
						{
							ResourceLoader.StringResources.GetString(25222),
							name
						}
					}
				};
			}
			return new Tuple<string, string>(ResourceLoader.StringResources.GetString(25244), token);
		}

		/// <summary>
		/// The argument is cast to string, so any non-string value throws InvalidCastException; the
		/// SHA-1 algorithm is disposed after one hash.
		/// </summary>
		private static string HashValue(object value)
		{
			using (HashAlgorithm algorithm = HashHelper.GetSha1())
			{
				return HashHelper.ComputeHash(algorithm, (string)value);
			}
		}

		/// <summary>
		/// Central request path used by every public call; it may call itself once for a re-login
		/// retry and once for a feature-toggle retry, and returns the last attempt's parser.
		/// </summary>
		private ResponseParser<T> Send<T>(HttpApiClient.ApiRequest<T> request) where T : new()
		{
			// A missing header dictionary is created so the auth header can be added.
			if (request.RequiresAuth())
			{
				if (request.GetHeaders() == null)
				{
					request.SetHeaders(new Dictionary<string, string>());
				}
				Tuple<string, string> authHeader = this.GetAuthHeader(request.GetName());
				request.GetHeaders()[authHeader.Item1] = authHeader.Item2;
			}
			ResponseParser<T> result = new ResponseParser<T>();
			HttpWebRequest httpWebRequest = null;
			try
			{
				// The request's own endpoint wins; otherwise the session endpoint is used, and the
				// URL is its text followed by the operation path.
				TaggedText endpoint = request.GetEndpoint() ?? this.GetApiEndpoint();
				string url = endpoint.ToString() + request.Operation;
				httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				httpWebRequest.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);
				// This mapping is what ValidateServerCertificate looks up to find the pins for
				// this exact request; without it every TLS handshake is rejected.
				this.requestEndpoints.TryAdd(httpWebRequest, endpoint);
				// Recorded so Reset can later purge the URL from the WinINet cache.
				this.requestedUrls.TryAdd(url, 0);
				// An authenticated request seen before by name uses the default cache level, while
				// a first-time one is forced to revalidate with the server.
				if (request.RequiresAuth())
				{
					httpWebRequest.CachePolicy = (this.GetAppContext().AppSettings.Settings.CachedRequests.Contains(request.GetName()) ? HttpApiClient.defaultCachePolicy : HttpApiClient.revalidateCachePolicy);
				}
				else
				{
					httpWebRequest.CachePolicy = HttpApiClient.defaultCachePolicy;
				}
				// An explicit method wins; otherwise the choice depends on whether the body is
				// null or empty.
				httpWebRequest.Method = (request.GetMethod() ?? (string.IsNullOrEmpty(request.GetBody()) ? ResourceLoader.StringResources.GetString(25262) : ResourceLoader.StringResources.GetString(23504)));
				httpWebRequest.ContentType = ResourceLoader.StringResources.GetString(25272);
				httpWebRequest.UserAgent = string.Concat(new string[]
				{
					GlobalConfig.Get(ResourceLoader.StringResources.GetString(25308)),
					ResourceLoader.StringResources.GetString(2248),
					this.GetAppContext().Version?.ToString(),
					ResourceLoader.StringResources.GetString(2248),
					Environment.OSVersion.Version?.ToString()
				});
				// Keep-alive is off, so each call opens a fresh connection and passes through
				// certificate validation again.
				httpWebRequest.KeepAlive = false;
				httpWebRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.ValidateServerCertificate);
				// A label on the endpoint overrides the Host header, while the URL itself still
				// comes from the endpoint text.
				if (endpoint.GetLabel() != null)
				{
					httpWebRequest.Host = endpoint.GetLabel();
				}
				if (request.GetHeaders() != null)
				{
					foreach (KeyValuePair<string, string> keyValuePair in request.GetHeaders())
					{
						httpWebRequest.Headers[keyValuePair.Key] = keyValuePair.Value;
					}
				}
				httpWebRequest.Timeout = request.GetTimeout();
				if (request.GetBody() != null)
				{
					// The body is encoded as UTF-8, so characters outside ASCII are sent intact.
					byte[] bytes = Encoding.UTF8.GetBytes(request.GetBody());
					using (Stream requestStream = httpWebRequest.GetRequestStream())
					{
						requestStream.Write(bytes, 0, bytes.Length);
					}
				}
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
				{
					// The logger is passed as a factory, so a sub-logger named after the request
					// is created only if the parser logs.
					result.SetResult(request.GetResponseParser()(httpWebResponse, () => this.GetLogger().GetSubLogger(request.GetName())));
					result.SetStatusCode(new HttpStatusCode?(httpWebResponse.StatusCode));
				}
				// For reference types a default result is null, for bool it is false; the warning
				// is logged in either case.
				if (EqualityComparer<T>.Default.Equals(result.GetResult(), default(T)))
				{
					this.GetLogger().Warn(ResourceLoader.StringResources.GetString(25352) + request.GetName());
					// Only when the request allows it and the status is 204 is a new T substituted
					// for the empty result.
					if (request.GetAllowEmptyResult() && result.GetStatusCode() == HttpStatusCode.NoContent)
					{
						result.SetResult(new T());
					}
				}
				// After a successful authenticated call its name joins the persisted
				// CachedRequests set, which switches later calls to the default cache level;
				// settings are saved only when the name was newly added.
				if (request.RequiresAuth() && this.GetAppContext().AppSettings.Settings.CachedRequests.Add(request.GetName()))
				{
					this.GetAppContext().AppSettings.Save();
				}
				// Only results of requests sent with the bodiless default method are kept; the
				// update function returns the existing value, so the first stored result stays
				// until SetSessionToken clears the cache.
				if (request.IsCacheable() && httpWebRequest.Method == ResourceLoader.StringResources.GetString(25262))
				{
					this.responseCache.AddOrUpdate(request.GetName(), result.GetResult(), (string key, object existing) => existing);
				}
			}
			catch (WebException ex)
			{
				// On HTTP errors the status comes from the error response; on connection-level
				// failures there is no response, so the status stays null.
				result.SetWebException(ex);
				HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
				result.SetStatusCode((errorResponse != null) ? new HttpStatusCode?(errorResponse.StatusCode) : null);
				ex.Response?.Close();
				// A 410 Gone notifies sessionChanged subscribers with this client as sender.
				if (result.GetStatusCode() == HttpStatusCode.Gone)
				{
					this.GetLogger().Warn(ResourceLoader.StringResources.GetString(25404));
					EventHandler eventHandler = this.sessionChanged;
					if (eventHandler != null)
					{
						eventHandler(this, EventArgs.Empty);
					}
				}
				this.GetLogger().Debug(string.Concat(new string[]
				{
					ResourceLoader.StringResources.GetString(25426),
					request.GetName(),
					ResourceLoader.StringResources.GetString(20298),
					ex.Message,
					ResourceLoader.StringResources.GetString(25466),
					result.GetStatusCode()?.ToString() ?? ex.Status.ToString()
				}));
			}
			finally
			{
				// Runs whether or not the request succeeded, so the endpoint map only holds
				// requests still in flight.
				if (httpWebRequest != null)
				{
					TaggedText removed;
					this.requestEndpoints.TryRemove(httpWebRequest, out removed);
				}
			}
			object cached;
			// Any failed request with an earlier cached result under the same name returns that
			// result, while status and exception stay set for the caller to inspect.
			if (result.GetWebException() != null && this.responseCache.TryGetValue(request.GetName(), out cached))
			{
				this.GetLogger().Debug(ResourceLoader.StringResources.GetString(25488) + request.GetName());
				result.SetResult((T)cached);
			}
			// A 403 on a request not already retried after login triggers one re-login with the
			// stored username and the value read from the config store.
			if (!request.IsReauthenticated() && result.GetStatusCode() == HttpStatusCode.Forbidden)
			{
				bool reauthenticated = false;
				// The lock makes concurrent 403s log in one after another rather than at the same
				// time; each still runs its own login.
				lock (this.reauthLock)
				{
					// LoginService keeps the password in the protected record's Username field.
					if (this.ValidateCredentials(this.Settings.Settings.Username, this.Settings.GetConfigStore().ReadUsername()))
					{
						reauthenticated = true;
						// The new token is persisted to settings so it survives a restart.
						this.Settings.Settings.AccessToken = this.GetSessionToken();
						this.Settings.Save();
					}
				}
				if (reauthenticated)
				{
					// Marked before resending so a second 403 returns instead of looping.
					request.SetReauthenticated(true);
					ResponseParser<T> retried = this.Send<T>(request);
					if (retried.GetWebException() == null)
					{
						this.GetLogger().Debug(ResourceLoader.StringResources.GetString(25558) + request.GetName());
					}
					return retried;
				}
				return result;
			}
			// Retry only applies to failures with no HTTP status, meaning no response was
			// received.
			if (!request.IsRetryDisabled() && result.GetWebException() != null)
			{
				if (!result.GetStatusCode().HasValue)
				{
					// With the firewall active, the feature toggle gets one chance to enable; if
					// Enable returns false the original failed result is returned unchanged.
					if (this.InternetConnectionChecker.IsFirewallActive())
					{
						if (this.GetFeatureToggle().Enable())
						{
							// Retries are disabled on the resend so it cannot enter this path
							// again.
							request.SetRetryDisabled(true);
							ResponseParser<T> retried = this.Send<T>(request);
							if (retried.GetWebException() == null)
							{
								this.GetLogger().Debug(ResourceLoader.StringResources.GetString(25668) + request.GetName());
							}
							return retried;
						}
					}
					else
					{
						// With the firewall inactive, the failure is only flagged, not resent.
						result.SetIsFailed(true);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Accepts a server only when the platform found no chain or name errors and the
		/// certificate pin is one of the tags of the endpoint recorded for this request.
		/// </summary>
		private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			if (errors != SslPolicyErrors.None)
			{
				return false;
			}
			string pin = X509CertificateExtensions.CalculatePin(certificate);
			HttpWebRequest httpWebRequest = (HttpWebRequest)sender;
			TaggedText endpoint;
			// A request not in the map, for example one already finished, is refused.
			if (!this.requestEndpoints.TryGetValue(httpWebRequest, out endpoint))
			{
				return false;
			}
			string[] pins = endpoint.GetTags();
			if (pins.Contains(pin))
			{
				return true;
			}
			// A pin mismatch on a URL containing the GetExpirationDate operation string is
			// reported on loginChanged, any other mismatch on stateChanged; both are refused.
			if (httpWebRequest.RequestUri.ToString().Contains(ResourceLoader.StringResources.GetString(16620)))
			{
				EventHandler<CertificateErrorEventArgs> loginHandler = this.loginChanged;
				if (loginHandler != null)
				{
					loginHandler(this, new CertificateErrorEventArgs(httpWebRequest.Address, pin, certificate, pins));
				}
				return false;
			}
			EventHandler<CertificateErrorEventArgs> stateHandler = this.stateChanged;
			if (stateHandler != null)
			{
				stateHandler(this, new CertificateErrorEventArgs(httpWebRequest.Address, pin, certificate, pins));
			}
			return false;
		}

		/// <summary>
		/// Starts with empty caches and maps and an OfflineMode instance as the feature toggle used
		/// by the connection-failure retry.
		/// </summary>
		public HttpApiClient(IClientServices appContext) : base(appContext, nameof(HttpApiClient))
		{
			responseCache = new ConcurrentDictionary<string, object>();
			requestEndpoints = new ConcurrentDictionary<HttpWebRequest, TaggedText>();
			requestedUrls = new ConcurrentDictionary<string, byte>();
			reauthLock = new object();
			featureToggle = new OfflineMode();
		}

		/// <summary>
		/// Shared by all instances: one policy uses the default cache level, the other forces
		/// revalidation.
		/// </summary>
		static HttpApiClient()
		{
			HttpApiClient.defaultCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Default);
			HttpApiClient.revalidateCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Revalidate);
		}

		/// <summary>
		/// Last good result per request name, returned when a later call with that name fails;
		/// cleared when the session token changes.
		/// </summary>
		private readonly ConcurrentDictionary<string, object> responseCache;

		private static readonly HttpRequestCachePolicy defaultCachePolicy;

		private static readonly HttpRequestCachePolicy revalidateCachePolicy;

		/// <summary>
		/// Raised by Notify and by Send on a 410 Gone.
		/// </summary>
		private EventHandler sessionChanged;

		private EventHandler<CertificateErrorEventArgs> stateChanged;

		private EventHandler<CertificateErrorEventArgs> loginChanged;

		/// <summary>
		/// Send calls its Enable before resending a request that failed without a response while
		/// the firewall is active.
		/// </summary>
		private readonly IFeatureToggle featureToggle;

		/// <summary>
		/// Endpoint whose text prefixes each operation path and whose tags are the accepted
		/// certificate pins.
		/// </summary>
		private TaggedText sessionInfo;

		/// <summary>
		/// Keyed by the live HttpWebRequest, because the certificate callback only receives the
		/// request as its sender.
		/// </summary>
		private readonly ConcurrentDictionary<HttpWebRequest, TaggedText> requestEndpoints;

		/// <summary>
		/// Used as a concurrent set of requested URLs; only the keys are read.
		/// </summary>
		private readonly ConcurrentDictionary<string, byte> requestedUrls;

		private readonly object reauthLock;

		/// <summary>
		/// Stored as object and cast to string on every read and comparison in SetSessionToken.
		/// </summary>
		private object sessionToken;

		/// <summary>
		/// Mutable description of one call: fixed operation, name and auth flag, plus settings Send
		/// reads and two flags Send flips during retries.
		/// </summary>
		private class ApiRequest<T>
		{
			/// <summary>
			/// Defaults: cacheable, 7000 ms timeout, no body, headers or method, and the generic
			/// ResponseParser factory as parser; a null operation or name throws.
			/// </summary>
			public ApiRequest(string operation, string name, bool requiresAuth)
			{
				this.cacheable = true;
				this.timeout = 7000;
				this.operation = (operation ?? throw new ArgumentNullException(ResourceLoader.StringResources.GetString(33210)));
				this.name = (name ?? throw new ArgumentNullException(ResourceLoader.StringResources.GetString(33232)));
				this.requiresAuth = requiresAuth;
				this.SetResponseParser(ResponseParser<T>.parserFactory);
			}

			public bool IsCacheable()
			{
				return this.cacheable;
			}

			public void SetCacheable(bool value)
			{
				this.cacheable = value;
			}

			public string Operation
			{
				get
				{
					return this.operation;
				}
			}

			public bool RequiresAuth()
			{
				return this.requiresAuth;
			}

			public string GetName()
			{
				return this.name;
			}

			public Dictionary<string, string> GetHeaders()
			{
				return this.headers;
			}

			public void SetHeaders(Dictionary<string, string> value)
			{
				this.headers = value;
			}

			public string GetBody()
			{
				return this.body;
			}

			public void SetBody(string value)
			{
				this.body = value;
			}

			public string GetMethod()
			{
				return this.method;
			}

			public void SetMethod(string value)
			{
				this.method = value;
			}

			public int GetTimeout()
			{
				return this.timeout;
			}

			public void SetTimeout(int value)
			{
				this.timeout = value;
			}

			public bool GetAllowEmptyResult()
			{
				return this.allowEmptyResult;
			}

			public void SetAllowEmptyResult(bool value)
			{
				this.allowEmptyResult = value;
			}

			public Func<HttpWebResponse, Func<ILogger>, T> GetResponseParser()
			{
				return this.responseParser;
			}

			public void SetResponseParser(Func<HttpWebResponse, Func<ILogger>, T> value)
			{
				this.responseParser = value;
			}

			public bool IsReauthenticated()
			{
				return this.reauthenticated;
			}

			public void SetReauthenticated(bool value)
			{
				this.reauthenticated = value;
			}

			public bool IsRetryDisabled()
			{
				return this.retryDisabled;
			}

			public void SetRetryDisabled(bool value)
			{
				this.retryDisabled = value;
			}

			public TaggedText? GetEndpoint()
			{
				return this.endpoint;
			}

			public void SetEndpoint(TaggedText? value)
			{
				this.endpoint = value;
			}

			private bool cacheable;

			private readonly string operation;

			private readonly bool requiresAuth;

			private readonly string name;

			private Dictionary<string, string> headers;

			private string body;

			private string method;

			/// <summary>
			/// Milliseconds, copied straight to HttpWebRequest.Timeout.
			/// </summary>
			private int timeout;

			private bool allowEmptyResult;

			private Func<HttpWebResponse, Func<ILogger>, T> responseParser;

			/// <summary>
			/// Set once a 403 re-login has been attempted, or up front by ValidateCredentials, so
			/// Send does not start another.
			/// </summary>
			private bool reauthenticated;

			/// <summary>
			/// Set by calls that must not be resent, and by Send before its own connection-failure
			/// resend.
			/// </summary>
			private bool retryDisabled;

			private TaggedText? endpoint;
		}
	}
}
