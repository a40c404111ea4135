/*
 * Exposes the running application host to clients as a single-instance WCF service that reports
 * connection state, account details and the server tree, and that can connect or disconnect. Every
 * public operation first calls EnsureMainAppRunning, then reads or drives the AppHost returned by
 * ShellApplication.GetHost(). Any failure is logged and rethrown as a fault through
 * ExceptionHelper.LogErrorAndRaiseFault using the shared logger. The instance constructor
 * initialises string resources before reading the logger's resource string, and the static
 * constructor records the assembly directory that the process check compares against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using App.Shell;
using ConnectionApi;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Calmedor.MessagingHost.Contracts;
using LoggingApi;
using NetworkApi;
using ResourceApi;
using ServiceApi;
using SettingsApi;
using StartupApi;

namespace FgfBjgNfpTiR2MLagG9
{
    /// <summary>
    /// InstanceContextMode.Single makes one instance serve every call, so the logger field is
    /// shared across all requests.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    internal class MessagingHostService : IMessagingHostService
    {
        /// <summary>
        /// Set once by the static constructor to the folder of the executing assembly;
        /// EnsureMainAppRunning accepts a process only if it runs from this same folder.
        /// </summary>
        private static readonly string applicationDirectory;

        private readonly ILogger logger;

        public string GetConnectionStatus()
        {
            try
            {
                EnsureMainAppRunning();

                var service = GetHost();
                // The state enum's name is lowercased with the invariant culture, so NotConnected
                // is returned as "notconnected".
                return service.ConnectManager.GetState().ToString().ToLowerInvariant();
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(logger, StringResources.GetString(11696), ex, true);
            }
        }

        public User GetUser()
        {
            try
            {
                EnsureMainAppRunning();

                var host = (AppHost) GetHost();
                var result = new User
                {
                    Name = host.AppSettings.Settings.Username,
                    ExpiryDate = host.AppSettings.Settings.Account.
                        Subscription.ExpiryDate.ToString(CultureInfo.InvariantCulture),
                };

                var upgradePlan = host.AppSettings.Settings.Account.License.UpgradePlan;
                // Accounts without an upgrade plan get a null link rather than an exception.
                result.UpgradeLink = upgradePlan == null ? null : upgradePlan.Url;

                return result;
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(logger, StringResources.GetString(11738), ex, true);
            }
        }

        public List<Server> GetServers()
        {
            try
            {
                EnsureMainAppRunning();

                var service = GetHost();

                var result = new List<Server>();
                var networks = service.GetNetworkList().GetNetworks();

                // Only top-level networks are iterated here; ToServer copies each one's children
                // recursively.
                foreach (var ni in networks)
                    result.Add(ToServer(ni));

                return result;
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(logger, StringResources.GetString(11756), ex, true);
            }
        }

        public void Disconnect()
        {
            try
            {
                EnsureMainAppRunning();

                ((ConnectionManager) GetHost().ConnectManager).Disconnect(false);
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(logger, StringResources.GetString(11780), ex, true);
            }
        }

        public void Connect(int locationId)
        {
            // Passed to the fault helper. It is cleared before the two known precondition failures
            // are thrown, so only other errors are reported with it true.
            var unexpected = true;
            try
            {
                EnsureMainAppRunning();

                // Validate the already connected state
                var e = (AppHost) GetHost();
                // Any state other than NotConnected, including one in progress, is rejected.
                if (((ConnectionManager) e.ConnectManager).GetState() != ConnectionState.NotConnected)
                {
                    unexpected = false;
                    throw new Exception(StringResources.GetString(11804));
                }

                // Obtain connection target.
                var target = FindNetwork(locationId, ((NetworkList) e.GetNetworkList()).GetNetworks());
                if (target == null)
                {
                    unexpected = false;
                    throw new Exception(StringResources.GetString(11896));
                }

                // Connect using the specified endpoint
                e.ConnectManager.Connect(target.HostName, e.AppSettings.Settings.Protocol, false, 0, null);
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(logger, StringResources.GetString(11968), ex, unexpected);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search where a node is tested before its children and the first
        /// match wins. If node 1 has child 5, a search for 5 checks 1, then finds 5 among its
        /// children. Returns null when no node at any depth matches.
        /// </summary>
        private static NetworkInfo FindNetwork(int locationId, IEnumerable<NetworkInfo> networks)
        {
            foreach (var network in networks)
            {
                if (network.Id == locationId)
                    return network;

                var child = FindNetwork(locationId, network.Children);
                if (child != null)
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Builds a Server tree that mirrors the NetworkInfo tree node for node.
        /// </summary>
        private static Server ToServer(NetworkInfo networkInfo)
        {
            var server = new Server
            {
                DisplayName = networkInfo.DisplayName,
                Flag = networkInfo.Flag,
                HostName = networkInfo.HostName,
                Id = networkInfo.Id
            };

            foreach (var subNetwork in networkInfo.Children)
                server.Children.Add(ToServer(subNetwork));

            return server;
        }

        private static AppHost GetHost()
        {
            return (AppHost) ShellApplication.GetHost();
        }

        private static void EnsureMainAppRunning()
        {
            // Several processes may share the name; the method returns as soon as one runs from
            // applicationDirectory.
            var processes = System.Diagnostics.Process.GetProcessesByName(StringResources.GetString(11986));
            for (var i = 0; i < processes.Length; i++)
            {
                var process = processes[i];
                try
                {
                    // Reading another process's module can throw, for example on access denial.
                    // The empty catch skips that process and moves to the next.
                    var processPath =
                        Path.GetDirectoryName(process.GetMainModuleFileName(1024));
                    if (string.Equals(processPath, applicationDirectory, StringComparison.OrdinalIgnoreCase))
                        return;
                }
                catch (Exception)
                {
                }
            }

            // Reached when no process matched or the list was empty.
            throw new Exception(StringResources.GetString(12016));
        }

        public MessagingHostService()
        {
            // Must come before any StringResources.GetString call, including the one that names
            // the logger below.
            StringResources.Initialize();
            StartupHelper.Initialize();
            logger = new FileLogger(
                StringResources.GetString(12074));
        }

        static MessagingHostService()
        {
            var assembly = Assembly.GetExecutingAssembly();

            applicationDirectory = Path.GetDirectoryName(assembly.Location);
        }
    }
}
