using System;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common.Logging;

namespace Sessions.Login
{
    /// <summary>
    /// Account sign-in service: session validation, one-time machine tokens, and account and plan
    /// lookups. Each public method runs its blocking work on the thread pool and reports failure as
    /// false or null.
    /// </summary>
    internal class LoginService : ILoginManager
    {
        private readonly App.Logging.Levels.IClientSession    _session;
        private readonly Machine.IMachineIdentity     _machineIdentity;
        private readonly AppConfiguration.IAppConfiguration   _configuration;
        private readonly ILogger                              _logger;

        public LoginService(
            App.Logging.Levels.IClientSession  session,
            Machine.IMachineIdentity   machineIdentity,
            AppConfiguration.IAppConfiguration configuration)
        {
            _logger          = LoggerFactory.Get(GetType().Name);
            _session         = session         ?? throw new ArgumentNullException(nameof(session));
            _machineIdentity = machineIdentity ?? throw new ArgumentNullException(nameof(machineIdentity));
            _configuration   = configuration   ?? throw new ArgumentNullException(nameof(configuration));
        }

        #region Public

        public async Task<Subscription> LoadAccountAsync()
        {
            // Run on the thread pool because the lookup blocks the calling thread.
            return await Task.Run(() => GetSubscription());
        }

        public async Task<Subscription> LoadPlanAsync()
        {
            return await Task.Run(() => GetActiveConnection());
        }

        public async Task<bool> SignInAsync(string user, string password)
        {
            return await Task.Run(() =>
            {
                try
                {
                    return Authenticate(user, password);
                }
                catch (Exception e)
                {
                    // Only sign-in failures go to Sentry; the other public methods log locally.
                    _logger.ErrorWithSentry("Auth error", e);
                }

                return false;
            });
        }

        public async Task<bool> IsAccountAvailableAsync(string action)
        {
            return await Task.Run(() =>
            {
                try
                {
                    return IsRegistered(action);
                }
                catch (Exception e)
                {
                    _logger.Error("Error get subscription", e);
                }

                return false;
            });
        }

        public async Task<bool> ValidateTokenAsync(string action)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var credentials = GetCredentials(action);
                    // A missing machine id, token or server record is turned into an exception so
                    // that all failures reach the same log line and return false.
                    if (credentials == null) throw new Exception("Machine id initialization error");

                    if (!Authenticate(credentials.Username, credentials.Password)) throw new Exception("Auth error");

                    return true;
                }
                catch (Exception e)
                {
                    _logger.Error("Machine id initialization error", e);
                }

                return false;
            });
        }

        #endregion

        #region Auth

        /// <summary>
        /// Any exception from the machine identity counts as "no machine id", and callers then
        /// return null or false without contacting the session.
        /// </summary>
        private bool TryGetMachineId(out string machineId)
        {
            try
            {
                machineId = _machineIdentity.GetMachineId();
                return true;
            }
            catch (Exception)
            {
                machineId = null;
                return false;
            }
        }

        private bool Authenticate(string user, string password)
        {
            // When validation fails, nothing in the configuration is touched or saved.
            if (!_session.ValidateCredentials(user, password)) return false;

            // The session token is stored before the configuration is saved, so it is only
            // persisted if every following step succeeds.
            _configuration.Settings.AccessToken = _session.GetSessionToken();

            var credentials = _configuration.GetConfigStore().LoadCredentials();

            _configuration.Settings.Username = user;

            credentials.Username = password;

            _configuration.GetConfigStore().Protect(credentials);
            _configuration.Save();

            _logger.Debug("Signed in: " + user);

            return true;
        }

        private bool RequestToken(string machineId, string name, bool check, out string token)
        {
            token = null;
            for (int i = 0; i < 5; i++)
            {
                // At most 5 attempts with a 5 s pause before each retry, so a machine that never
                // gets a token blocks for about 20 s.
                if (i > 0) Thread.Sleep(5000);

                token = _session.PostAndReadHeader(name, machineId, check, _configuration.Settings.AccessToken);

                if (token != null) break;
            }

            return token != null;
        }

        private Credentials2 GetCredentials(string name)
        {
            if (!TryGetMachineId(out var machineId)) return null;

            if (!RequestToken(machineId, name, false, out var token)) return null;

            // Fixed 2 s pause between getting the token and the first lookup that uses it.
            Thread.Sleep(2000);

            Credentials2 credentials = null;
            for (int i = 0; i < 5; i++)
            {
                if (i > 0) Thread.Sleep(5000);

                credentials = _session.GetServerByName(token);

                if (credentials != null) break;
            }

            // The token is released whether or not credentials were found, and before returning,
            // so the caller never waits for the release.
            Cleanup(token);

            return credentials;
        }

        private bool IsRegistered(string name)
        {
            if (!TryGetMachineId(out var machineId)) return false;

            if (!RequestToken(machineId, name, true, out var token)) return false;

            Thread.Sleep(2000);

            var res = false;
            for (int i = 0; i < 5; i++)
            {
                if (i > 0) Thread.Sleep(5000);

                res = _session.IsEmailRegistered(token);

                // A false answer is retried like a failed call, so an unregistered account costs
                // the full 2 s wait plus four 5 s pauses before returning false.
                if (res) break;
            }

            Cleanup(token);

            return res;
        }

        private void Cleanup(string token)
        {
            // Fire and forget: the release runs with the same 5 x 5 s retry pattern, and any
            // exception it throws is never observed by the caller.
            Task.Run(() =>
            {
                // do not await, it should run in parallel
                for (int i = 0; i < 5; i++)
                {
                    if (i > 0) Thread.Sleep(5000);

                    if (_session.IsEmailValid(token)) break;
                }
            });
        }

        #endregion

        #region GetSubscription

        private Subscription GetSubscription()
        {
            Subscription sub = null;

            try
            {
                if (!TryGetMachineId(out var machineId)) return sub;

                // Exceptions from the lookup are logged and turned into null, so callers cannot
                // tell a failure from having no subscription.
                sub = _session?.GetUserAsync(machineId);
            }
            catch (Exception e)
            {
                _logger.Error("Error getting subscription", e);
                sub = null;
            }

            return sub;
        }

        private Subscription GetActiveConnection()
        {
            Subscription data = null;

            try
            {
                data = _session.GetTrialStatusAsync();
            }
            catch (Exception e)
            {
                _logger.Error("Error getting subscription", e);
                data = null;
            }

            return data;
        }

        #endregion
    }
}
