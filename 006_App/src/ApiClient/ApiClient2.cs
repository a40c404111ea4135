/*
 * Sends HTTP calls to a server endpoint for a set of public API methods and turns each answer into
 * an ApiResponse<T>. Each public method builds an ApiRequest<T> holding the operation, a resource
 * path used as a key and log label, the auth flag, method, body, parser and flags, then hands it
 * to WaitFor. WaitFor adds the stored token, picks a cache policy, sends through HttpWebRequest
 * and parses the response or the WebException. Afterwards it may substitute an earlier cached
 * value, refresh credentials once on 403, or enable offline mode once, and resend. The token,
 * response cache, URL list and request-to-endpoint map are shared by all calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Accounts;
using App.Contracts.Events;
using Configuration;
using Credentials;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Sentry;
using Calmedor.Core.Backend.Api;
using IOfflineModeProvider;
using Models;
using Newtonsoft.Json;
using ResourceStrings;
using Subscriptions;
using v0QZdPIouv6lXsHfp7t;

namespace ApiClient
{
    internal partial class ApiClient2 : IApiSession, IApiClient, IEventSubscriber
    {
        /// <summary>
        /// Values from earlier successful calls, keyed by resource path; WaitFor reads them back
        /// when a call's tg4Sj4yetn is non-null, and SetAuthToken empties them whenever the token
        /// changes, so values fetched under one token are not served under another.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> responses;

        /// <summary>
        /// Default level lets the platform cache answer; used for unauthenticated calls and for
        /// authenticated paths already listed in IdhskIv0Yu.
        /// </summary>
        private static readonly RequestCachePolicy CacheIfAvailable = new HttpRequestCachePolicy(HttpRequestCacheLevel.Default);

        /// <summary>
        /// Revalidate makes the cache check with the server before reusing an entry; used for
        /// authenticated paths not yet listed.
        /// </summary>
        private static readonly RequestCachePolicy ForceRevalidate = new HttpRequestCachePolicy(HttpRequestCacheLevel.Revalidate);

        /// <summary>
        /// WinINet call that removes one URL's entry from the platform URL cache; ClearCache calls
        /// it for each URL in noCachedRequests.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern void DeleteUrlCacheEntry(string url);

        private readonly OfflineModeManager offlineModeManager;
        /// <summary>
        /// Endpoint used by WaitFor whenever a request has no endpoint of its own.
        /// </summary>
        private ServerEndpoint exitLocation;
        /// <summary>
        /// Token sent on authenticated calls; null or empty makes BuildAuth throw.
        /// </summary>
        private string cachedToken;

        /// <summary>
        /// Serializes credential refresh after a 403, so concurrent failing calls refresh one at a
        /// time rather than all at once.
        /// </summary>
        private readonly object loginLock = new object();

        /// <summary>
        /// Raised by WaitFor on a 410 Gone answer and by RaiseLoggedOut.
        /// </summary>
        private event EventHandler UserVanished;
        /// <summary>
        /// Raised when a certificate pin does not match, for any URL except the server-time
        /// operation.
        /// </summary>
        private event EventHandler<CertificateValidationEventArgs> ServiceTlsPinInvalidEvent;
        /// <summary>
        /// Raised instead of ServiceTlsPinInvalidEvent when the mismatching URL contains the
        /// server-time operation string.
        /// </summary>
        private event EventHandler<CertificateValidationEventArgs> ServiceTlsInconsistentTimeEvent;

        private ClientSettings Settings { get => EKTmY3ULKA().AppSettings; }
        private ConnectivityChecker InternetConnectionChecker { get => EKTmY3ULKA().InternetConnectionChecker; }

        /// <summary>
        /// Maps each in-flight request to the endpoint it targets, so the certificate callback,
        /// which only receives the request, can find that endpoint's pins.
        /// </summary>
        private readonly ConcurrentDictionary<HttpWebRequest, ServerEndpoint> requestLocations;
        /// <summary>
        /// Used as a set of every URL WaitFor has sent; the byte value is ignored.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> noCachedRequests;

        public void AddLoggedOut(EventHandler handler)
        {
            UserVanished += handler;
        }

        public void RemoveLoggedOut(EventHandler handler)
        {
            UserVanished -= handler;
        }

        /// <summary>
        /// Subscribes to ServiceTlsPinInvalidEvent, the pin-mismatch event for requests other than
        /// the server-time request.
        /// </summary>
        public void AddHandler(EventHandler<CertificateValidationEventArgs> handler)
        {
            ServiceTlsPinInvalidEvent += handler;
        }

        public void RemoveHandler(EventHandler<CertificateValidationEventArgs> handler)
        {
            ServiceTlsPinInvalidEvent -= handler;
        }

        /// <summary>
        /// Going by the code, this subscribes to ServiceTlsInconsistentTimeEvent, raised for a pin
        /// mismatch on the server-time request.
        /// </summary>
        public void AddCertificatePinMismatch(EventHandler<CertificateValidationEventArgs> handler)
        {
            ServiceTlsInconsistentTimeEvent += handler;
        }

        public void RemoveCertificatePinMismatch(EventHandler<CertificateValidationEventArgs> handler)
        {
            ServiceTlsInconsistentTimeEvent -= handler;
        }

        public OfflineModeManager GetOfflineModeManager()
        {
            return offlineModeManager;
        }

        /// <summary>
        /// Appends path to a fixed operation prefix, skips the response cache, and copies the two
        /// keyed entries it finds into a new ConfigurationData; a missing key leaves that field
        /// unset, and a null value yields null.
        /// </summary>
        public ConfigurationData GetAccountInfo(string path)
        {
            var requestQuery = new ApiRequest<Dictionary<string, string>>(ResourceLoader.iNKVrUsGS8(21860) + path, ResourceLoader.iNKVrUsGS8(21904), false);
            requestQuery.SetCacheEnabled(false);

            var result = WaitFor(requestQuery);
            if (result.axRStZNPWd() == null)
                return null;
            var model = new ConfigurationData();
            if (result.axRStZNPWd().TryGetValue(ResourceLoader.iNKVrUsGS8(21932), out var majorMinor))
            {
                model.VSEOGwBUCv(majorMinor);
            }

            if (result.axRStZNPWd().TryGetValue(ResourceLoader.iNKVrUsGS8(21940), out var build))
            {
                model.HvuOwXf2OU(build);
            }

            return model;
        }

        /// <summary>
        /// Only a different token clears the response cache; setting the same token again keeps it.
        /// string.Equals accepts null, so Logout's null clears the cache when a token was set.
        /// </summary>
        public void SetAuthToken(string token)
        {
            if (!string.Equals(token, cachedToken))
            {
                cachedToken = token;
                responses.Clear();
            }
        }

        public void ClearCache()
        {
            // ToList takes a snapshot of the keys before the WinINet deletions, then the set is
            // emptied so the next ClearCache only touches URLs sent afterwards.
            foreach (string url in noCachedRequests.Select(o => o.Key).ToList())
                DeleteUrlCacheEntry(url);

            noCachedRequests.Clear();
        }

        public LicenseInfo GetSubscription()
        {
            var request = new ApiRequest<LicenseInfo>(ResourceLoader.iNKVrUsGS8(21952), ResourceLoader.iNKVrUsGS8(21974), false);
            request.SetCacheEnabled(false);
            return WaitFor(request).axRStZNPWd();
        }

        /// <summary>
        /// Blank username or empty password returns false without any network call. Otherwise it
        /// posts a JSON object of the two fields, labels the path with the username, and sends a
        /// header carrying the SHA-1 of the username.
        /// </summary>
        public bool TryRefreshCredentials(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                return false;

            string postBody = JsonConvert.SerializeObject(
                new Dictionary<string, string> { { ResourceLoader.iNKVrUsGS8(21988), username }, { ResourceLoader.iNKVrUsGS8(22008), password } });
            var requestBuilder = new ApiRequest<LoginResponse>(ResourceLoader.iNKVrUsGS8(22028), ResourceLoader.iNKVrUsGS8(22050) + username, false);
            requestBuilder.SetHeaders(new Dictionary<string, string>
            {
                {ResourceLoader.iNKVrUsGS8(22066), Hash(username)}
            });
            requestBuilder.SetBody(postBody);
            // Marks the login call as already retried, so a 403 from it is returned by WaitFor
            // directly instead of calling TryRefreshCredentials again, which would loop.
            requestBuilder.SetRetryOnForbidden(true);

            var result = WaitFor(requestBuilder);

            // A null value or null qlokuKEL5H counts as failure; a token found replaces the stored
            // one through SetAuthToken, clearing the cache if it differs.
            var token = result.axRStZNPWd()?.qlokuKEL5H;
            if (token == null)
                return false;

            SetAuthToken(token);

            return true;
        }

        public ActionResult GetResource(string value)
        {
            // Unauthenticated call with a body built by wrapping value between two fixed strings;
            // the same wrappers are used by SendRequest.
            var request = new ApiRequest<ActionResult>(ResourceLoader.iNKVrUsGS8(21410), ResourceLoader.iNKVrUsGS8(21444), false);
            request.SetMethod(ResourceLoader.iNKVrUsGS8(21470));
            request.SetBody(ResourceLoader.iNKVrUsGS8(21482) + value + ResourceLoader.iNKVrUsGS8(21516));
            return WaitFor(request).axRStZNPWd();
        }

        public ActionResult GetDefaultRequest()
        {
            // Authenticated and uncached; the returned object's Action is overwritten with the
            // same string that serves as the operation.
            var request = new ApiRequest<ActionResult>(ResourceLoader.iNKVrUsGS8(21524), ResourceLoader.iNKVrUsGS8(21558), true);
            request.SetCacheEnabled(false);
            var result = WaitFor(request);
            if (result.axRStZNPWd() == null)
                return null;
            result.axRStZNPWd().Action = ResourceLoader.iNKVrUsGS8(21524);
            return result.axRStZNPWd();
        }

        public ServerEndpoint GetCurrentServer()
        {
            return exitLocation;
        }

        public void SetCurrentServer(ServerEndpoint value)
        {
            exitLocation = value;
        }

        public UserAccount GetHostInfo()
        {
            // The platform string is chosen by operating-system bitness and formatted into the
            // operation together with the constant 1.
            string platform = Environment.Is64BitOperatingSystem ? ResourceLoader.iNKVrUsGS8(21594) : ResourceLoader.iNKVrUsGS8(21584);
            var request = new ApiRequest<UserAccount>(string.Format(ResourceLoader.iNKVrUsGS8(21604), platform, 1), ResourceLoader.iNKVrUsGS8(21664), false);
            return WaitFor(request).axRStZNPWd();
        }

        /// <summary>
        /// The operation comes from the caller. Language hyphens become underscores, so "en-US" is
        /// sent as "en_US". ReadHeader makes the result a header value rather than the body, and
        /// the offline check is skipped, so a failure never switches to offline mode; any failure
        /// returns null.
        /// </summary>
        public string SendRequest(string operation, string value, bool authorized, string language)
        {
            var request = new ApiRequest<object>(operation, ResourceLoader.iNKVrUsGS8(21700), authorized);
            request.SetMethod(ResourceLoader.iNKVrUsGS8(21470));
            request.SetBody(ResourceLoader.iNKVrUsGS8(21482) + value + ResourceLoader.iNKVrUsGS8(21722) + language.Replace('-', '_') + ResourceLoader.iNKVrUsGS8(21516));
            request.SetResponseParser(ReadHeader);
            request.SetSkipOfflineCheck(true);
            return WaitFor(request).axRStZNPWd() as string;
        }

        public CreateResult CreateItem(string operation)
        {
            // Returns the value only when the status read back is 201 Created; any other status,
            // or no response, gives null.
            var request = new ApiRequest<CreateResult>(operation, ResourceLoader.iNKVrUsGS8(21750), false);
            request.SetSkipOfflineCheck(true);
            request.SetCacheEnabled(false);
            var result = WaitFor(request);
            if (result.OCrbm6AP3lN() == HttpStatusCode.Created)
                return result.axRStZNPWd();
            return null;
        }

        public bool DeleteItem(string operation)
        {
            // Sends with no body, so WaitFor picks the no-body method; the offline check and
            // response cache are both skipped.
            var request = new ApiRequest<CreateResult>(operation, ResourceLoader.iNKVrUsGS8(21770), false);
            request.SetSkipOfflineCheck(true);
            request.SetCacheEnabled(false);
            return WaitFor(request).OCrbm6AP3lN() == HttpStatusCode.Created;
        }

        public bool TryUpdateItem(string operation)
        {
            // CheckNoContent yields true only for 204; a WebException leaves the value at false
            // because the parser never runs.
            var request = new ApiRequest<bool>(operation, ResourceLoader.iNKVrUsGS8(21804), false);
            request.SetMethod(ResourceLoader.iNKVrUsGS8(21828));
            request.SetResponseParser(CheckNoContent);
            request.SetSkipOfflineCheck(true);
            return WaitFor(request).axRStZNPWd();
        }

        public ApiResponse<DateTime?> GetServerTime(ServerEndpoint? server)
        {
            // The operation string here is the one ValidateServerCertificate looks for when
            // routing a pin mismatch to ServiceTlsInconsistentTimeEvent. A null server means the
            // current server is used. The whole ApiResponse is returned so callers can inspect
            // status and failure.
            var request = new ApiRequest<DateTime?>(ResourceLoader.iNKVrUsGS8(15506), ResourceLoader.iNKVrUsGS8(21844), false);
            request.SetSkipOfflineCheck(true);
            request.SetServerEndpoint(server);
            request.SetResponseParser(ParseDate);
            request.SetCacheEnabled(false);
            return WaitFor(request);
        }

        public void Logout()
        {
            // The token is cleared after the call whatever its outcome; with no token stored,
            // BuildAuth throws inside WaitFor before anything is sent.
            var request = new ApiRequest<object>(ResourceLoader.iNKVrUsGS8(22082), ResourceLoader.iNKVrUsGS8(22116), true);
            request.SetCacheEnabled(false);
            WaitFor(request);
            SetAuthToken(null);
        }

        public ApiResponse<CredentialSet> GetServerList()
        {
            var request = new ApiRequest<CredentialSet>(ResourceLoader.iNKVrUsGS8(22132), ResourceLoader.iNKVrUsGS8(22152), true);
            return WaitFor(request);
        }

        public ApiResponse<List<NetworkInfo>> GetNetworks(NetworkEntry network)
        {
            // Operation and auth flag come from the NetworkEntry; with empty responses allowed, a
            // 204 yields a new empty list instead of null.
            var request = new ApiRequest<List<NetworkInfo>>(network.Dr95xCaybV, ResourceLoader.iNKVrUsGS8(22176), network.IsPrivate);
            request.SetAllowsEmptyResponse(true);
            return WaitFor(request);
        }

        public ApiResponse<SubscriptionInfo> GetCountryServers(string country)
        {
            // Country hyphens become underscores before being appended to the operation.
            var request = new ApiRequest<SubscriptionInfo>(ResourceLoader.iNKVrUsGS8(22206) + country.Replace('-', '_'), ResourceLoader.iNKVrUsGS8(22246), true);
            return WaitFor(request);
        }

        public ApiResponse<ServiceList> GetServices()
        {
            var request = new ApiRequest<ServiceList>(ResourceLoader.iNKVrUsGS8(22276), ResourceLoader.iNKVrUsGS8(22316), true);
            return WaitFor(request);
        }

        public ApiResponse<List<Message>> GetMessages()
        {
            var request = new ApiRequest<List<Message>>(ResourceLoader.iNKVrUsGS8(22338), ResourceLoader.iNKVrUsGS8(22366), true);
            // A 204 answer yields an empty list rather than null.
            request.SetAllowsEmptyResponse(true);
            return WaitFor(request);
        }

        public FileInfo2 GetFileInfo(string id, string language)
        {
            // Operation is prefix, id, a separator, then the language with hyphens turned into
            // underscores.
            var request = new ApiRequest<FileInfo2>(ResourceLoader.iNKVrUsGS8(22386) + id + ResourceLoader.iNKVrUsGS8(22416) + language.Replace('-', '_'), ResourceLoader.iNKVrUsGS8(22422), true);
            return WaitFor(request).axRStZNPWd();
        }

        public void SendFeedback(string id)
        {
            // Same id prefix as GetFileInfo plus a suffix; sent with the method string that
            // SubmitReport also uses.
            var request = new ApiRequest<object>(ResourceLoader.iNKVrUsGS8(22386) + id + ResourceLoader.iNKVrUsGS8(22440), ResourceLoader.iNKVrUsGS8(22458), true);
            request.SetMethod(ResourceLoader.iNKVrUsGS8(22490));
            WaitFor(request);
        }

        public void SubmitReport(string id)
        {
            // Same method string as SendFeedback, but with a fixed body and no suffix after the
            // id.
            var request = new ApiRequest<object>(ResourceLoader.iNKVrUsGS8(22386) + id, ResourceLoader.iNKVrUsGS8(22500), true);
            request.SetMethod(ResourceLoader.iNKVrUsGS8(22490));
            request.SetBody(ResourceLoader.iNKVrUsGS8(22528));
            WaitFor(request);
        }

        public void UpdateItem(string id)
        {
            // Uses the method string also set by TryUpdateItem.
            var request = new ApiRequest<object>(ResourceLoader.iNKVrUsGS8(22386) + id, ResourceLoader.iNKVrUsGS8(22564), true);
            request.SetMethod(ResourceLoader.iNKVrUsGS8(21828));
            WaitFor(request);
        }

        public YnokZaIilAmo6ModpLs GetVersionInfo()
        {
            var request = new ApiRequest<YnokZaIilAmo6ModpLs>(ResourceLoader.iNKVrUsGS8(22596), ResourceLoader.iNKVrUsGS8(22636), false);
            return WaitFor(request).axRStZNPWd();
        }

        public string GetAccountEmail()
        {
            var request = new ApiRequest<JuRIWDIL0LWWlghjUeg>(ResourceLoader.iNKVrUsGS8(22662), ResourceLoader.iNKVrUsGS8(22694), true);
            var account = WaitFor(request).axRStZNPWd();
            // Null when the call produced no value.
            return account?.Email;
        }

        public AccountDetails GetAccountDetails()
        {
            var request = new ApiRequest<AccountDetails>(ResourceLoader.iNKVrUsGS8(22708), ResourceLoader.iNKVrUsGS8(22756), true);
            return WaitFor(request).axRStZNPWd();
        }

        public StatusInfo GetStatusInfo()
        {
            var request = new ApiRequest<StatusInfo>(ResourceLoader.iNKVrUsGS8(22798), ResourceLoader.iNKVrUsGS8(22842), true);
            return WaitFor(request).axRStZNPWd();
        }

        public void RaiseLoggedOut(object sender)
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot leave a null to invoke.
            var handler = UserVanished;
            if (handler != null)
                handler.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Throws InvalidOperationException, with the resource path stored in Data, when no token
        /// is stored; otherwise returns a fixed header name paired with the raw token.
        /// </summary>
        private Tuple<string, string> BuildAuth(string operation)
        {
            string token = GetAuthToken();
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException(ResourceLoader.iNKVrUsGS8(22874)) { Data = { { ResourceLoader.iNKVrUsGS8(22910), operation } } };
            }

            return new Tuple<string, string>(ResourceLoader.iNKVrUsGS8(22932), token);
        }

        /// <summary>
        /// SHA-1 through HashHelper; the hash object is disposed as soon as the digest is computed.
        /// </summary>
        private static string Hash(string value)
        {
            string hash;
            using (var sha1 = HashHelper.GetSha1())
            {
                hash = HashHelper.ComputeHash(sha1, value);
            }
            return hash;
        }

        private ApiResponse<T> WaitFor<T>(ApiRequest<T> request) where T : new()
        {
            // Runs before the try block, so BuildAuth's exception reaches the caller instead of
            // being stored in the response. Setting by key overwrites any earlier token, which
            // matters when the same request is resent after a refresh.
            if (request.RequiresAuth())
            {
                if (request.GetHeaders() == null)
                    request.SetHeaders(new Dictionary<string, string>());
                var pair = BuildAuth(request.GetResourcePath());
                request.GetHeaders()[pair.Item1] = pair.Item2;
            }

            var retVal = new ApiResponse<T>();

            HttpWebRequest hr = null;

            try
            {
                var location = request.GetServerEndpoint() ?? GetCurrentServer();
                // The URL is the endpoint base plus the operation; the resource path is never part
                // of it.
                var uri = location.Q42hRGJASK() + request.Operation;
                hr = (HttpWebRequest) WebRequest.Create(uri);
                // Registered before any network traffic, because the TLS handshake calls
                // ValidateServerCertificate, which rejects any request missing from this map.
                requestLocations.TryAdd(hr, location);

                noCachedRequests.TryAdd(uri, 0);
                // An authenticated path not yet in IdhskIv0Yu is revalidated; once a call to it
                // succeeds it is added (see the Add below), and later calls may use the cache.
                if (request.RequiresAuth())
                {
                    hr.CachePolicy = EKTmY3ULKA().AppSettings.Settings.IdhskIv0Yu.Contains(request.GetResourcePath()) ? CacheIfAvailable : ForceRevalidate;
                }
                else
                {
                    hr.CachePolicy = CacheIfAvailable;
                }

                // An explicit method wins; otherwise one method string is used when there is no
                // body and another, the same one GetResource sets, when there is a body.
                hr.Method = request.GetMethod() ?? (string.IsNullOrEmpty(request.GetBody()) ? ResourceLoader.iNKVrUsGS8(22950) : ResourceLoader.iNKVrUsGS8(21470));
                hr.ContentType = ResourceLoader.iNKVrUsGS8(22960);
                hr.UserAgent = GlobalConfig.Get(ResourceLoader.iNKVrUsGS8(22996)) + ResourceLoader.iNKVrUsGS8(2306) +
                               EKTmY3ULKA().Version?.ToString() + ResourceLoader.iNKVrUsGS8(2306) +
                               Environment.OSVersion.Version?.ToString();
                hr.KeepAlive = false;
                hr.ServerCertificateValidationCallback = ValidateServerCertificate;

                // Lets the endpoint send a Host header that differs from the host in its URL.
                if (location.KiVhc1sESh() != null)
                    hr.Host = location.KiVhc1sESh();

                // Copied after the fixed settings, so these headers, including the auth token, are
                // sent as stored.
                if (request.GetHeaders() != null)
                {
                    foreach (var header in request.GetHeaders())
                    {
                        hr.Headers[header.Key] = header.Value;
                    }
                }

                // 7000 ms unless SetTimeout changed it; no method in this class changes it.
                hr.Timeout = request.GetTimeout();
                if (request.GetBody() != null)
                {
                    // The body is encoded as UTF-8, so non-ASCII characters are sent intact.
                    var bytes = Encoding.UTF8.GetBytes(request.GetBody());
                    using (var ostream = hr.GetRequestStream())
                    {
                        ostream.Write(bytes, 0, bytes.Length);
                    }
                }

                // The parser gets the response and a logger factory, so a logger is only created
                // if the parser logs. HttpWebRequest throws WebException for error statuses, so
                // this path sees success codes only.
                using (var response = (HttpWebResponse) hr.GetResponse())
                {
                    retVal.FxjSDcR84m(request.GetResponseParser()(response, () => P7qmirBDft().GetSubLogger(request.GetResourcePath())));
                    retVal.Q9pSVvbcCN(response.StatusCode);
                }
                // default(T) means null for references and DateTime?, or false for bool, so a
                // false from CheckNoContent also logs this warning. Only a 204 with empty
                // responses allowed is replaced by new T().
                if (EqualityComparer<T>.Default.Equals(retVal.axRStZNPWd(), default(T)))
                {
                    P7qmirBDft().Warn(ResourceLoader.iNKVrUsGS8(23040) + request.GetResourcePath());
                    if (request.AllowsEmptyResponse() && retVal.OCrbm6AP3lN() == HttpStatusCode.NoContent)
                    {
                        retVal.FxjSDcR84m(Activator.CreateInstance<T>());
                    }
                }

                // HashSet-style Add is true only the first time, so settings are saved once per
                // newly listed path.
                if (request.RequiresAuth() && EKTmY3ULKA().AppSettings.Settings.IdhskIv0Yu.Add(request.GetResourcePath()))
                {
                    EKTmY3ULKA().AppSettings.Save();
                }

                // Only calls sent with the no-body method and caching enabled are stored. The
                // update delegate keeps the existing value, so the first stored value for a path
                // stays until the token changes.
                if (request.IsCacheEnabled() && hr.Method == ResourceLoader.iNKVrUsGS8(22950))
                {
                    responses.AddOrUpdate(request.GetResourcePath(), retVal.axRStZNPWd(), (s, o) => o);
                }
            }
            catch (WebException e)
            {
                // With no HTTP response, as on a timeout or TLS rejection, the status stays null;
                // closing the error response releases its connection.
                retVal.LOfS7YovJv(e);
                retVal.Q9pSVvbcCN((e.Response as HttpWebResponse)?.StatusCode);
                e.Response?.Close();
                if (retVal.OCrbm6AP3lN() == HttpStatusCode.Gone)
                {
                    P7qmirBDft().Warn(ResourceLoader.iNKVrUsGS8(23092));
                    UserVanished?.Invoke(this, EventArgs.Empty);
                }

                // Logs the HTTP status name when there is one, else the WebExceptionStatus name,
                // such as "Timeout".
                var code = retVal.OCrbm6AP3lN()?.ToString() ?? e.Status.ToString();
                P7qmirBDft().Debug(ResourceLoader.iNKVrUsGS8(23114) + request.GetResourcePath() + ResourceLoader.iNKVrUsGS8(19184) + e.Message + ResourceLoader.iNKVrUsGS8(23154) + code);
            }
            finally
            {
                // Removed on success and on failure, so the map only holds requests in progress.
                if (hr != null)
                    requestLocations.TryRemove(hr, out _);
            }

            // When tg4Sj4yetn is non-null and a value was cached for this path, that value
            // replaces the current one; the status and tg4Sj4yetn are left as they were.
            if (retVal.tg4Sj4yetn() != null && responses.TryGetValue(request.GetResourcePath(), out var cached))
            {
                P7qmirBDft().Debug(ResourceLoader.iNKVrUsGS8(23176) + request.GetResourcePath());
                retVal.FxjSDcR84m((T)cached);
            }

            // A 403 on a request not yet retried refreshes credentials from the stored username
            // and password. The new token is saved to settings, and the request is resent once
            // with the flag set, so a second 403 is returned as is. This branch returns early, so
            // a 403 never reaches the offline check.
            if(!request.ShouldRetryOnForbidden() && retVal.OCrbm6AP3lN() == HttpStatusCode.Forbidden)
            {
                bool ok = false;
                lock(loginLock)
                {
                    // TryRefreshCredentials calls WaitFor while this lock is held; Monitor locks
                    // are re-entrant, and the login request's own retry flag keeps it out of this
                    // branch.
                    if(TryRefreshCredentials(Settings.Settings.Username, Settings.grZz2FZjIw().QmjazRYuRW()))
                    {
                        ok = true;
                        Settings.Settings.iiTyLBeWBf = GetAuthToken();
                        Settings.Save();
                    }
                }

                // The resend runs outside the lock, so other threads can refresh or proceed
                // meanwhile.
                if (ok)
                {
                    request.SetRetryOnForbidden(true);
                    var newRetVal = WaitFor(request);
                    if(newRetVal.tg4Sj4yetn() == null)
                        P7qmirBDft().Debug(ResourceLoader.iNKVrUsGS8(23246) + request.GetResourcePath());
                    return newRetVal;
                }

                return retVal;
            }

            // Applies only when the request allows the offline check, tg4Sj4yetn is non-null and
            // no HTTP status arrived. If W0CzyByvpb is true and Enable succeeds, the request is
            // resent once with the check skipped. If W0CzyByvpb is false, Es5SRphLj2(true) is set
            // on the response. If Enable fails, the original response is returned unchanged.
            if (!request.SkipsOfflineCheck() && retVal.tg4Sj4yetn() != null && !retVal.OCrbm6AP3lN().HasValue)
            {
                if (InternetConnectionChecker.W0CzyByvpb())
                {
                    if (GetOfflineModeManager().Enable())
                    {
                        request.SetSkipOfflineCheck(true);
                        var newRetVal = WaitFor(request);
                        if (newRetVal.tg4Sj4yetn() == null)
                            P7qmirBDft().Debug(ResourceLoader.iNKVrUsGS8(23356) + request.GetResourcePath());
                        return newRetVal;
                    }
                }
                else
                {
                    retVal.Es5SRphLj2(true);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Any SslPolicyErrors value other than None rejects the certificate without raising
        /// events. Otherwise the certificate's pin must be among the pins of the endpoint
        /// registered for this request. A request missing from the map is rejected. A mismatch
        /// raises exactly one event, chosen by whether the URL contains the server-time operation,
        /// and then rejects.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
                return false;

            var calculatedPin = certificate.CalculatePin();
            // The callback is set per request in WaitFor, so the sender is that HttpWebRequest.
            var request = (HttpWebRequest) sender;

            if (!requestLocations.TryGetValue(request, out var location))
                return false;

            var pins = location.sKRhMgmSgv();
            if (pins.Contains(calculatedPin))
                return true;

            if (request.RequestUri.ToString().Contains(ResourceLoader.iNKVrUsGS8(15506)))
            {
                var timeHandler = ServiceTlsInconsistentTimeEvent;
                if (timeHandler != null)
                    timeHandler.Invoke(this, new CertificateValidationEventArgs(request.Address, calculatedPin, certificate, pins));
                return false;
            }

            var handler = ServiceTlsPinInvalidEvent;
            if (handler != null)
                handler.Invoke(this, new CertificateValidationEventArgs(request.Address, calculatedPin, certificate, pins));

            return false;
        }

        /// <summary>
        /// Returns one named response header as the result, or null when the response is null or
        /// reading the header throws.
        /// </summary>
        private static object ReadHeader(HttpWebResponse response, Func<ILogger> logger)
        {
            if (response == null)
            {
                logger().Warn(ResourceLoader.iNKVrUsGS8(30564));
                return null;
            }

            try
            {
                return response.Headers[ResourceLoader.iNKVrUsGS8(30602)];
            }
            catch (Exception e)
            {
                logger().Error(ResourceLoader.iNKVrUsGS8(30622), e);
                return null;
            }
        }

        /// <summary>
        /// True only for 204 No Content; a null response gives false after a warning.
        /// </summary>
        private static bool CheckNoContent(HttpWebResponse response, Func<ILogger> logger)
        {
            if (response == null)
            {
                logger().Warn(ResourceLoader.iNKVrUsGS8(30564));
                return false;
            }

            return response.StatusCode == HttpStatusCode.NoContent;
        }

        /// <summary>
        /// Only a 204 answer yields a date, read from a named header with invariant culture. A
        /// header that fails to parse is reported to SentryLogger with its raw value, and the local
        /// DateTime.Now is returned instead. Any other status gives null.
        /// </summary>
        private static DateTime? ParseDate(HttpWebResponse response, Func<ILogger> logger)
        {
            if (response == null)
            {
                logger().Warn(ResourceLoader.iNKVrUsGS8(30564));
                return null;
            }

            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                DateTime date;
                string header = null;
                try
                {
                    header = response.Headers[ResourceLoader.iNKVrUsGS8(30662)];
                    date = Convert.ToDateTime(header, CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    SentryLogger.Me.EnqueueException(e, ResourceLoader.iNKVrUsGS8(30674), new Dictionary<string, string> { { ResourceLoader.iNKVrUsGS8(30760), header } }, null);
                    date = DateTime.Now;
                }
                return date;
            }

            return null;
        }

        public string GetAuthToken()
        {
            return cachedToken;
        }

        /// <summary>
        /// Mutable description of one call. WaitFor writes to it (headers, retry flag, skip flag)
        /// and resends the same instance, so each instance should serve a single logical call.
        /// Defaults: caching on, a 7000 ms timeout, no headers, body or method, and the parser
        /// ApiResponse&lt;T&gt;.nsSSzBhCTF.
        /// </summary>
        private class ApiRequest<T>
        {
            private bool cacheEnabled = true;
            private readonly string operation;
            private readonly bool requiresAuth;
            private readonly string resourcePath;
            private Dictionary<string, string> headers;
            private string body;
            private string method;
            private int timeout = 7000;
            private bool allowsEmptyResponse;
            private Func<HttpWebResponse, Func<ILogger>, T> responseParser;
            /// <summary>
            /// True means WaitFor skips the credential refresh on 403; ShouldRetryOnForbidden
            /// returns this flag.
            /// </summary>
            private bool forbiddenRetried;
            private bool skipOfflineCheck;
            /// <summary>
            /// Null means WaitFor falls back to the client's current server.
            /// </summary>
            private ServerEndpoint? serverEndpoint;

            /// <summary>
            /// Operation and resource path must not be null; the parser starts as the default and
            /// callers may replace it.
            /// </summary>
            public ApiRequest(string operation, string resourcePath, bool requiresAuth)
            {
                this.operation = operation ?? throw new ArgumentNullException(ResourceLoader.iNKVrUsGS8(30506));
                this.resourcePath = resourcePath ?? throw new ArgumentNullException(ResourceLoader.iNKVrUsGS8(30528));
                this.requiresAuth = requiresAuth;
                SetResponseParser(ApiResponse<T>.nsSSzBhCTF);
            }

            public bool IsCacheEnabled()
            {
                return cacheEnabled;
            }

            public void SetCacheEnabled(bool value)
            {
                cacheEnabled = value;
            }

            public string Operation
            {
                get { return operation; }
            }

            public bool RequiresAuth()
            {
                return requiresAuth;
            }

            public string GetResourcePath()
            {
                return resourcePath;
            }

            public Dictionary<string, string> GetHeaders()
            {
                return headers;
            }

            public void SetHeaders(Dictionary<string, string> value)
            {
                headers = value;
            }

            public string GetBody()
            {
                return body;
            }

            public void SetBody(string value)
            {
                body = value;
            }

            public string GetMethod()
            {
                return method;
            }

            public void SetMethod(string value)
            {
                method = value;
            }

            public int GetTimeout()
            {
                return timeout;
            }

            public void SetTimeout(int value)
            {
                timeout = value;
            }

            public bool AllowsEmptyResponse()
            {
                return allowsEmptyResponse;
            }

            public void SetAllowsEmptyResponse(bool value)
            {
                allowsEmptyResponse = value;
            }

            public Func<HttpWebResponse, Func<ILogger>, T> GetResponseParser()
            {
                return responseParser;
            }

            public void SetResponseParser(Func<HttpWebResponse, Func<ILogger>, T> value)
            {
                responseParser = value;
            }

            public bool ShouldRetryOnForbidden()
            {
                return forbiddenRetried;
            }

            public void SetRetryOnForbidden(bool value)
            {
                forbiddenRetried = value;
            }

            public bool SkipsOfflineCheck()
            {
                return skipOfflineCheck;
            }

            public void SetSkipOfflineCheck(bool value)
            {
                skipOfflineCheck = value;
            }

            public ServerEndpoint? GetServerEndpoint()
            {
                return serverEndpoint;
            }

            public void SetServerEndpoint(ServerEndpoint? value)
            {
                serverEndpoint = value;
            }
        }
    }
}
