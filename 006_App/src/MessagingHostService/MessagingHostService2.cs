/*
 * Serves the GUI client's connection state, user account, server tree, connect and disconnect to
 * callers of the messaging host contract. Each public method first checks that the client process
 * runs from this assembly's directory. It then reaches the client's services hub through the
 * shared ClientResolver delegate and walks its settings or network tracker with small object-typed
 * helpers that cast each step back to its concrete type. Any exception is logged and rethrown as
 * the fault that ExceptionHelper builds.
 */
using Calmedor.Common;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Calmedor.Common.Rpc;
using Calmedor.MessagingHost.Contracts;
using Calmedor.Core.Backend.Api;
using App.Navigation.Context;
using App.Servers;
using App.Upgrades;
using App.Checkout2;
using StartupBootstrap;
using r0EPCfCJbTLFiNNnXfa;

namespace MessagingHostService
{
    /// <summary>
    /// With a single instance, one service object answers every call, so the logger field is
    /// created once and shared by all requests.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    class MessagingHostService2 : IMessagingHostService
    {
        /// <summary>
        /// Read once at type load; VerifyClientProcess compares client process locations against
        /// this path.
        /// </summary>
        private static readonly string serviceDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        readonly ILogger logger;

        public MessagingHostService2()
        {
            // The logger name itself comes from the string resources; GetLogger passes it to
            // LoggerFactory.
            logger = (ILogger)GetLogger(ResourceLoader.StringResources.GetString(13836));
        }

        public string GetConnectionStatus()
        {
            String lblConStat;
            try
            {
                EnsureSingleInstance();
                ConnectionState currentState = ((App.VpnClient.IVpnClient)GetConnectManager(GetClientServices())).GetConnectionState();
                // The enum name is lower-cased with the invariant culture, so Disconnected is
                // returned as "disconnected".
                lblConStat = currentState.ToString().ToLowerInvariant();
            }

            catch (Exception e)
            {
                throw (Exception)LogAndRaiseFault(logger, GetResourceString(13458), e, true);
            }

            return lblConStat;
        }

        public User GetUser()
        {
            User connectUser = null;

            try
            {
                EnsureSingleInstance();
                IClientServices currConMgr = (IClientServices)GetClient();
                // ExpiryDate is the plan's expiration, formatted with the invariant culture.
                // UpgradeLink is null only when the Upgrade object is null; a null anywhere
                // earlier in the chain throws and becomes a fault.
                connectUser = new User { Name = ((AppConfiguration.IAppConfiguration)GetAppSettings(currConMgr)).Settings.Username, ExpiryDate = GetExpiryDate(((ServerDetails)GetAccountInfo(GetSettings(GetAppSettings(currConMgr)))).Plan).ToString(CultureInfo.InvariantCulture), UpgradeLink = ((Checkout3)GetUpgradeLink(GetUpgradeInfo(GetAccountInfo(GetSettings(GetAppSettings(currConMgr))))))?.CheckoutUrl };
            }
            catch (Exception ex)
            {
                throw (Exception)LogAndRaiseFault(logger, ResourceLoader.StringResources.GetString(13500), ex, true);
            }

            return connectUser;
        }

        public List<Server> GetServers()
        {
            try
            {
                // Same check that EnsureSingleInstance performs, called directly.
                VerifyClientProcess();

                var conn = GetClientServices();
                var servers = new List<Server>();

                // Only top-level networks are iterated here; ToServer copies every descendant. It
                // has no IsNotHidden filter, so hidden nodes are listed too.
                foreach (var net in conn.GetNetworkTracker().GetNetworks())
                    servers.Add(ToServer(net));

                return servers;
            }
            catch (Exception ex)
            {
                // The helper returns the fault exception rather than throwing it, so the throw
                // here is what leaves the method.
                throw ExceptionHelper.LogErrorAndRaiseFault(logger, ResourceLoader.StringResources.GetString(13518), ex, true);
            }
        }

        public void Disconnect()
        {
            try
            {
                EnsureSingleInstance();
                IClientServices currConMgr = (IClientServices)GetClient();
                ((App.VpnClient.IVpnClient)GetConnectManager(currConMgr)).Disconnect(false);
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(logger, (string)GetResourceString(13542), ex, true);
            }
        }

        public void Connect(int locationId)
        {
            // Stays true for any failure except the two known refusals below, which set it to
            // false before throwing so they are logged as expected faults.
            bool unexpected = true;
            try
            {
                EnsureSingleInstance();
                var currConMgr = (IClientServices)GetClient();

                // Only a fully Disconnected state may proceed; any other state is refused rather
                // than reconnected.
                if (GetConnectionState(GetConnectManager(currConMgr)) != ConnectionState.Disconnected)
                {
                    unexpected = false;
                    throw new Exception((string)GetResourceString(13566));
                }

                var locGroup = currConMgr.GetNetworkTracker().GetNetworks();

                NetworkInfo foundLoc = FindLocation(locationId, locGroup);

                // The exit host is null when the location has no exit node; the protocol comes
                // from the configured VPN type.
                if (foundLoc != null)
                    ((App.VpnClient.IVpnClient)GetConnectManager(currConMgr)).Connect((string)GetHostName(foundLoc), ((NetworkInfo)GetExitNode(foundLoc))?.HostName, GetVpnProtocol(GetSettings(GetAppSettings(currConMgr))), false, 0, null);
                else
                {
                    unexpected = false;
                    throw new Exception((string)GetResourceString(13658));
                }
            }
            catch (Exception ex)
            {
                throw (Exception)LogAndRaiseFault(logger, GetResourceString(13730), ex, unexpected);
            }
        }

        /// <summary>
        /// Depth-first search in pre-order: a visible node is checked before its children, and a
        /// hidden node's whole subtree is skipped. For example, id 5 under hidden node 2 yields
        /// null. With duplicate ids the first one found in this order wins.
        /// </summary>
        private static NetworkInfo FindLocation(int locationId, IEnumerable<NetworkInfo> networks)
        {
            foreach (var net in networks.Where(net => net.IsNotHidden))
            {
                if (net.Id == locationId)
                    return net;

                var foundLocation = FindLocation(locationId, net.Children);

                if (foundLocation != null)
                    return foundLocation;
            }
            return null;
        }

        /// <summary>
        /// Recurses over Children so the Server tree mirrors the NetworkInfo tree node for node.
        /// </summary>
        private static Server ToServer(object network)
        {
            var server = new Server
            {
                DisplayName = ((NetworkInfo)network).DisplayName,
                Flag = ((NetworkInfo)network).Flag,
                HostName = (string)GetHostName(network),
                Id = ((NetworkInfo)network).Id
            };

            foreach (var child in ((NetworkInfo)network).Children)
                server.Children.Add(ToServer(child));

            return server;
        }

        /// <summary>
        /// Resolves the GUI's services hub: the running program's, which its WPF application holds;
        /// the tests, which run where WPF does not, hand in their own.
        /// </summary>
        internal static Func<object> ClientResolver = ResolveClient;

        /// <summary>
        /// Every hub lookup passes through ClientResolver, so replacing the delegate redirects all
        /// public methods at once.
        /// </summary>
        private static IClientServices GetClientServices()
        {
            return (IClientServices)ClientResolver();
        }

        /// <summary>
        /// Looks up processes by a resource-named image name and accepts the first whose main
        /// module lives in serviceDirectory, compared ignoring case. If no such process exists, it
        /// throws, and the calling method turns that into a fault.
        /// </summary>
        private static void VerifyClientProcess()
        {
            Process[] processlist = (Process[])GetProcessesByName(GetResourceString(13748));
            bool processFound = false;

            for (int i = 0; i < processlist.Length; i++)
            {
                Process theprocess = processlist[i];

                try
                {
                    // The module path is read with a 1024-size buffer. A process whose path cannot
                    // be read throws, and the empty catch skips it so the search goes on.
                    if (String.Equals((string)GetDirectoryName(GetMainModuleFileName(theprocess, 1024)), serviceDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        processFound = true;
                        break;
                    }
                }
                catch (Exception) { }
            }

            if (!processFound)
                throw new Exception((string)GetResourceString(13778));
        }

        /// <summary>
        /// Only runs the client-process location check; it does not count instances.
        /// </summary>
        internal static void EnsureSingleInstance()
        {
            VerifyClientProcess();
        }

        internal static object GetConnectManager(object clientServices)
        {
            return ((IClientServices)clientServices).ConnectManager;
        }

        internal static object GetResourceString(int id)
        {
            return ResourceLoader.StringResources.GetString(id);
        }

        /// <summary>
        /// Returns the built fault as object, and callers cast it to Exception and throw it.
        /// </summary>
        internal static object LogAndRaiseFault(object log, object message, object exception, bool unexpected)
        {
            return ExceptionHelper.LogErrorAndRaiseFault((ILogger)log, (string)message, (Exception)exception, unexpected);
        }

        /// <summary>
        /// Same lookup as GetClientServices, typed as object for the helper chain.
        /// </summary>
        internal static object GetClient()
        {
            return GetClientServices();
        }

        internal static object GetAppSettings(object clientServices)
        {
            return ((IClientServices)clientServices).AppSettings;
        }

        internal static object GetSettings(object configuration)
        {
            return ((AppConfiguration.IAppConfiguration)configuration).Settings;
        }

        internal static object GetAccountInfo(object settings)
        {
            return ((Calmedor.Configuration.Settings)settings).ServerDetails;
        }

        internal static DateTime GetExpiryDate(object plan)
        {
            return ((ExpirationInfo)plan).Expiration;
        }

        internal static object GetUpgradeInfo(object details)
        {
            return ((ServerDetails)details).UpgradeAction;
        }

        internal static object GetUpgradeLink(object options)
        {
            return ((UpgradeOptions)options).Upgrade;
        }

        internal static ConnectionState GetConnectionState(object client)
        {
            return ((App.VpnClient.IVpnClient)client).GetConnectionState();
        }

        internal static object GetHostName(object network)
        {
            return ((NetworkInfo)network).HostName;
        }

        internal static object GetExitNode(object network)
        {
            return ((NetworkInfo)network).Exit;
        }

        internal static VpnProtocol GetVpnProtocol(object settings)
        {
            return ((Calmedor.Configuration.Settings)settings).VpnType;
        }

        /// <summary>
        /// Default resolver: the application host held by StartupApplication.
        /// </summary>
        internal static object ResolveClient()
        {
            return StartupApplication.GetAppHost();
        }

        internal static object GetProcessesByName(object name)
        {
            return Process.GetProcessesByName((string)name);
        }

        internal static object GetMainModuleFileName(object process, int bufferSize)
        {
            return ProcessExtensions.GetMainModuleFileName((Process)process, bufferSize);
        }

        internal static object GetDirectoryName(object path)
        {
            return Path.GetDirectoryName((string)path);
        }

        internal static object GetLogger(object name)
        {
            return LoggerFactory.Get((string)name);
        }
    }
}
