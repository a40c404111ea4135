/*
 * Runs blocking API-client calls on thread-pool tasks so callers can await login, session setup
 * and server queries. Both connect paths share one sequence: read the machine id, request a
 * session, wait two seconds, poll the client up to five times, then start a background readiness
 * poll on the session response. A successful login writes the client's token, the user name and
 * the password into the settings and saves them. Inside the async wrappers, exceptions are logged
 * and turned into false or null rather than rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common.Logging;

namespace ConnectionService
{
    internal class ConnectionManager : IAuthService
    {
        private readonly IApiClient _client;
        private readonly IMachineIdProvider _credentials;
        private readonly ClientSettings _settings;
        private readonly ILogger _logger = LoggerFactory.Get(nameof(ConnectionManager));

        public ConnectionManager(IApiClient client, IMachineIdProvider credentials, ClientSettings settings)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public async Task<ActionResult> FetchServerAsync()
        {
            var fetchThread = Task.Run(() => FetchServer());

            return await fetchThread;
        }

        public async Task<ActionResult> FetchServerListAsync()
        {
            var fetchThread = Task.Run(() => FetchServerList());

            return await fetchThread;
        }

        /// <summary>
        /// Wrong credentials return false without logging; only thrown exceptions are logged.
        /// </summary>
        public async Task<bool> LoginAsync(string user, string password)
        {
            var loginThread = Task.Run(() =>
            {
                try
                {
                    return Login(user, password);
                }
                catch (Exception e)
                {
                    _logger.ErrorWithSentry("Login failed", e, null, null);
                    return false;
                }
            });

            return await loginThread;
        }

        public async Task<bool> ConnectAsync(string action)
        {
            var connectThread = Task.Run(() =>
            {
                try
                {
                    return ForceReconnect(action);
                }
                catch (Exception e)
                {
                    _logger.Error("Connect failed", e);
                    return false;
                }
            });

            return await connectThread;
        }

        /// <summary>
        /// Unlike ConnectAsync, this requests a non-forced session and logs in with the credentials
        /// it yields. Each failing step throws into the catch, so every failure ends as a logged
        /// false.
        /// </summary>
        public async Task<bool> ConnectToServerAsync(string action)
        {
            var connectThread = Task.Run(() =>
            {
                try
                {
                    var auth = TryAuth(action);
                    if (auth == null)
                        throw new Exception("Failed to connect to server");

                    if (!Login(auth.Username, auth.Password))
                        throw new Exception("Login failed");

                    return true;
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to connect to server", e);
                    return false;
                }
            });

            return await connectThread;
        }

        /// <summary>
        /// The token is read only after the client accepts the login. The password goes into the
        /// protected credential object, while the user name goes into plain settings. Save runs
        /// last, after both updates and the Protect call.
        /// </summary>
        private bool Login(string user, string password)
        {
            if (!_client.Login(user, password))
                return false;

            _settings.Settings.Token = _client.GetToken();
            var protectedCredentials = _settings.GetDataProtector().Unprotect();
            _settings.Settings.Username = user;
            protectedCredentials.Password = password;
            _settings.GetDataProtector().Protect(protectedCredentials);
            _settings.Save();
            _logger.Debug("Logged in as " + user);
            return true;
        }

        /// <summary>
        /// Returns null when the machine id can't be read, no session response arrives, or all five
        /// create-result polls return null. Worst case without call time: 20 s of request retries,
        /// plus 2 s, plus 20 s of polling, about 42 s.
        /// </summary>
        private CreateResult TryAuth(string action)
        {
            if (!RestoreAuth(out var machineId))
                return null;

            if (!TryConnect(machineId, action, false, out var response))
                return null;

            Thread.Sleep(2000);

            CreateResult auth = null;
            for (var i = 0; i < 5; i++)
            {
                if (i > 0)
                    Thread.Sleep(5000);

                auth = _client.GetCreateResult(response);
                if (auth != null)
                    break;
            }

            // Runs whether or not the polling produced a result.
            Watcher(response);
            return auth;
        }

        /// <summary>
        /// Same shape as TryAuth, but the session is requested with force set to true, and the loop
        /// polls Connect instead of a create result.
        /// </summary>
        private bool ForceReconnect(string action)
        {
            if (!RestoreAuth(out var machineId))
                return false;

            if (!TryConnect(machineId, action, true, out var response))
                return false;

            Thread.Sleep(2000);

            var connected = false;
            for (var i = 0; i < 5; i++)
            {
                if (i > 0)
                    Thread.Sleep(5000);

                connected = _client.Connect(response);
                if (connected)
                    break;
            }

            Watcher(response);
            return connected;
        }

        /// <summary>
        /// Any exception from GetMachineId becomes false with machineId left null. The exception is
        /// not logged.
        /// </summary>
        private bool RestoreAuth(out string machineId)
        {
            machineId = null;

            try
            {
                machineId = _credentials.GetMachineId();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes up to five requests and waits 5 s before each retry, not before the first. A null
        /// response counts as a miss. Exceptions from RequestSession reach the caller.
        /// </summary>
        private bool TryConnect(string machineId, string action, bool force, out string response)
        {
            response = null;

            for (var i = 0; i < 5; i++)
            {
                if (i > 0)
                    Thread.Sleep(5000);

                response = _client.RequestSession(action, machineId, force, _settings.Settings.ServerAddress);
                if (response != null)
                    break;
            }

            return response != null;
        }

        /// <summary>
        /// The task is neither awaited nor stored, so the caller returns before polling ends and
        /// never sees its outcome or any exception.
        /// </summary>
        private void Watcher(string response)
        {
            Task.Run(() =>
            {
                for (var i = 0; i < 5; i++)
                {
                    if (i > 0)
                        Thread.Sleep(5000);

                    if (_client.IsReady(response))
                        return;
                }
            });
        }

        /// <summary>
        /// A missing machine id and a thrown exception both give null, so callers can't tell them
        /// apart.
        /// </summary>
        private ActionResult FetchServer()
        {
            try
            {
                if (!RestoreAuth(out var machineId))
                    return null;

                return _client.FetchServer(machineId);
            }
            catch (Exception e)
            {
                _logger.Error("Failed to fetch server data", e);
                return null;
            }
        }

        /// <summary>
        /// Unlike FetchServer, this needs no machine id.
        /// </summary>
        private ActionResult FetchServerList()
        {
            try
            {
                return _client.FetchServerList();
            }
            catch (Exception e)
            {
                _logger.Error("Failed to fetch server data", e);
                return null;
            }
        }
    }
}
