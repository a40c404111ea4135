/*
 * Signs a user in through the API client and stores the account id, username and password in
 * settings, and asks the API for remote access for this machine, polling until credentials or a
 * grant arrive. Each public async method runs a synchronous private worker on the thread pool and
 * returns false or null after logging, except GetCachedAccountInfoAsync's path that only logs API
 * errors. An access request gets the machine id, sends the request with up to five tries, waits
 * two seconds, polls up to five times five seconds apart, then starts a background watch.
 */
using Calmedor.Api;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Calmedor.Contracts;
using Calmedor.Device;
using Calmedor.Security;
namespace AccountAccess {
    internal class AccountService : IAccountService {
        private readonly IApiClient apiClient;
        private readonly IDeviceInfo deviceInfo;
        private readonly ISettingsManager settingsManager;
        private readonly ILogger logger;
        /// <summary>
        /// The two static initializers must run first, because the logger name and every
        /// argument-name message come from ResolveString, which reads the loaded resources.
        /// </summary>
        public AccountService(IApiClient apiClient, IDeviceInfo deviceInfo, ISettingsManager settingsManager) {
            EnsureDependenciesLoaded();
            EnsureConfigurationLoaded();
            logger = LoggerFactory.Get(ResolveString(14420));
            if (apiClient == null) throw new System.ArgumentNullException(ResolveString(14448));
            this.apiClient = apiClient;
            this.deviceInfo = deviceInfo ?? throw new System.ArgumentNullException(ResolveString(14458));
            this.settingsManager = settingsManager ?? throw new System.ArgumentNullException(ResolveString(13060));
        }
        public async System.Threading.Tasks.Task<AccountInfo> GetAccountInfoAsync() {
            return await System.Threading.Tasks.Task.Run(() => FetchAccountInfo());
        }
        public async System.Threading.Tasks.Task<AccountInfo> GetCachedAccountInfoAsync() {
            return await System.Threading.Tasks.Task.Run(() => FetchCachedAccountInfo());
        }
        /// <summary>
        /// Exceptions are logged with Sentry reporting; a plain false from SignIn means the API
        /// rejected the user and nothing was saved.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SignInAsync(string user, string password) {
            return await System.Threading.Tasks.Task.Run(() => {
                try {
                    return SignIn(user, password);
                } catch (System.Exception ex) {
                    LoggerExtensions.ErrorWithSentry(logger, ResolveString(27532), ex, null, null);
                    return false;
                }
            });
        }
        public async System.Threading.Tasks.Task<bool> RequestAccessAsync(string action) {
            return await System.Threading.Tasks.Task.Run(() => {
                try {
                    return RequestAccess(action);
                } catch (System.Exception ex) {
                    logger.Error(ResolveString(27558), ex);
                    return false;
                }
            });
        }
        /// <summary>
        /// Both a missing credential set and a rejected sign-in are thrown on purpose so they reach
        /// the one catch, which logs and returns false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ApplyCredentialsAsync(string action) {
            return await System.Threading.Tasks.Task.Run(() => {
                try {
                    var credentials = FetchAccessCredentials(action);
                    if (credentials == null) {
                        throw new System.Exception(ResolveString(27612));
                    }
                    if (!SignIn(credentials.Username, credentials.Password)) {
                        throw new System.Exception(ResolveString(27532));
                    }
                    return true;
                } catch (System.Exception ex) {
                    logger.Error(ResolveString(27612), ex);
                    return false;
                }
            });
        }
        /// <summary>
        /// Nothing is persisted unless the API accepts the sign-in; Save writes the account id,
        /// username and re-protected password together at the end.
        /// </summary>
        private bool SignIn(string user, string password) {
            if (!apiClient.SignIn(user, password)) {
                return false;
            }
            settingsManager.Settings.AccountId = apiClient.GetAccountId();
            // The stored credentials are unprotected first so that only the password is replaced
            // and any other fields in the object are written back unchanged.
            var credentials = settingsManager.GetProtectedStore().Unprotect();
            settingsManager.Settings.Username = user;
            credentials.Password = password;
            settingsManager.GetProtectedStore().Protect(credentials);
            settingsManager.Save();
            // Only the username is appended to the debug message, never the password.
            logger.Debug(string.Concat(ResolveString(14496), user));
            return true;
        }
        private AccessCredentials FetchAccessCredentials(string action) {
            if (!TryGetMachineId(out var machineId)) {
                return null;
            }
            if (!TrySendAccessRequest(machineId, action, false, out var requestId)) {
                return null;
            }
            // Worst case after a successful request is 2 s plus four 5 s waits, 22 s in all; the
            // request itself can add up to 20 s of retry waits.
            System.Threading.Thread.Sleep(2000);
            AccessCredentials credentials = null;
            for (var attempt = 0; attempt < 5; attempt++) {
                if (attempt > 0) {
                    System.Threading.Thread.Sleep(5000);
                }
                credentials = apiClient.GetAccessCredentials(requestId);
                if (credentials != null) {
                    break;
                }
            }
            // The watch starts whether or not credentials were found.
            StartRefreshWatch(requestId);
            return credentials;
        }
        private bool RequestAccess(string action) {
            if (!TryGetMachineId(out var machineId)) {
                return false;
            }
            // Passing true for the confirm flag is what separates this path from
            // FetchAccessCredentials, which passes false.
            if (!TrySendAccessRequest(machineId, action, true, out var requestId)) {
                return false;
            }
            System.Threading.Thread.Sleep(2000);
            var granted = false;
            for (var attempt = 0; attempt < 5; attempt++) {
                if (attempt > 0) {
                    System.Threading.Thread.Sleep(5000);
                }
                // The request id returned by the access request is the key used to check whether
                // access was granted.
                granted = apiClient.ValidateSession(requestId);
                if (granted) {
                    break;
                }
            }
            StartRefreshWatch(requestId);
            return granted;
        }
        /// <summary>
        /// Any exception from the device layer becomes false with a null id, so callers stop
        /// without calling the API.
        /// </summary>
        private bool TryGetMachineId(out string machineId) {
            try {
                machineId = deviceInfo.GetMachineId();
                return true;
            } catch (System.Exception) {
                machineId = null;
                return false;
            }
        }
        private bool TrySendAccessRequest(string machineId, string action, bool confirm, out string requestId) {
            requestId = null;
            // A null request id counts as a failed try; an exception from the API is not caught
            // here and ends the loop, reaching the caller's catch.
            for (var attempt = 0; attempt < 5; attempt++) {
                if (attempt > 0) {
                    System.Threading.Thread.Sleep(5000);
                }
                // The auth token is read from settings on each try, so a token saved by an earlier
                // sign-in is the one sent.
                requestId = apiClient.RequestAccess(action, machineId, confirm, settingsManager.Settings.AuthToken);
                if (requestId != null) {
                    break;
                }
            }
            return requestId != null;
        }
        private void StartRefreshWatch(string requestId) {
            // The task is neither awaited nor stored; it ends at the first active result or after
            // five checks, and its outcome is not reported.
            System.Threading.Tasks.Task.Run(() => {
                for (var attempt = 0; attempt < 5; attempt++) {
                    if (attempt > 0) {
                        System.Threading.Thread.Sleep(5000);
                    }
                    if (apiClient.IsAccountActive(requestId)) {
                        return;
                    }
                }
            });
        }
        /// <summary>
        /// Returns null both when the machine id cannot be read, without logging, and when the API
        /// throws, with logging.
        /// </summary>
        private AccountInfo FetchAccountInfo() {
            try {
                if (!TryGetMachineId(out var machineId)) {
                    return null;
                }
                return apiClient.GetAccountInfo(machineId);
            } catch (System.Exception ex) {
                logger.Error(ResolveString(14542), ex);
            }
            return null;
        }
        /// <summary>
        /// Needs no machine id; it asks the API client for its cached account data.
        /// </summary>
        private AccountInfo FetchCachedAccountInfo() {
            try {
                return apiClient.GetCachedAccountInfo();
            } catch (System.Exception ex) {
                logger.Error(ResolveString(14542), ex);
            }
            return null;
        }
        internal static void EnsureDependenciesLoaded() {
            ResourceLoader.Resources.Initialize();
        }
        internal static void EnsureConfigurationLoaded() {
            RuntimeBootstrap.ServiceRegistry.Initialize();
        }
        internal static string ResolveString(int id) {
            return ResourceLoader.Resources.GetString(id);
        }
    }
}
