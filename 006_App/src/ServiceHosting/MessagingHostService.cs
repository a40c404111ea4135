/*
 * Serves a single-instance service contract that reports the running app's connection status, user
 * details and server tree, and lets callers connect or disconnect. Each public operation first
 * calls CheckServiceStart, which requires a process with a given name to be running from this
 * assembly's directory, and then reaches the app through GetAppInfo. Any exception is logged and
 * rethrown as a fault by ExceptionHelper.LogErrorAndRaiseFault. Connect marks its own precondition
 * failures as non-fatal. Server trees are converted recursively from NetworkInfo, and Connect
 * finds its target with a depth-first search that skips networks flagged by cC8SzaG0h5.
 */
#pragma warning disable CS0108

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using Bootstrap;
using Diagnostics2;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Calmedor.MessagingHost.Contracts;
using jF4xaksJWiNTxpZtKBY;
using O8egiisUrZ7AD9lpfW8;
using xTdcWybhIf0Y1AMp4v;

namespace ServiceHosting
{
    /// <summary>
    /// One instance serves every call, so the logger created in the instance constructor is shared
    /// by all callers. Exception details are included in the faults returned to clients.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    internal class MessagingHostService : IMessagingHostService
    {
        /// <summary>
        /// Set once in the static constructor and compared case-insensitively with the directories
        /// of candidate processes.
        /// </summary>
        private static readonly string AssemblyDirectory;

        private readonly ILogger _logger;

        public string GetConnectionStatus()
        {
            checked
            {
                string result;
                try
                {
                    CheckServiceStart();
                    // The enum name is lowercased with the invariant culture, so
                    // ConnectionState.Disconnected is returned as "disconnected".
                    ConnectionState connectionState = GetAppInfo().ConnectManager.SexFfnLNNlO();
                    result = connectionState.ToString().ToLowerInvariant();
                }
                catch (Exception ex)
                {
                    throw ExceptionHelper.LogErrorAndRaiseFault(_logger, ResourceStrings.c4FyyTWpyJ(13460), ex, true);
                }

                return result;
            }
        }

        public User GetUser()
        {
            checked
            {
                User result;
                try
                {
                    CheckServiceStart();
                    AppHost appInfo = GetAppInfo();
                    var user = new User();
                    user.Name = appInfo.AppSettings.Settings.Username;
                    DateTime dateTime = appInfo.AppSettings.Settings.HL1B1u8ljD.Xyu3c2EidJ.m4capsSoRy;
                    // The invariant culture keeps the date text independent of the host's regional
                    // settings.
                    user.ExpiryDate = dateTime.ToString(CultureInfo.InvariantCulture);
                    // UpgradeLink stays null when Upgrade is null.
                    user.UpgradeLink = appInfo.AppSettings.Settings.HL1B1u8ljD.vlo333LPsH.Upgrade?.UnQ3Ho0QdW;
                    result = user;
                }
                catch (Exception ex)
                {
                    throw ExceptionHelper.LogErrorAndRaiseFault(this._logger, ResourceStrings.c4FyyTWpyJ(13502), ex, true);
                }

                return result;
            }
        }

        public List<Server> GetServers()
        {
            List<Server> result;
            try
            {
                CheckServiceStart();
                AppHost appInfo = GetAppInfo();
                var list = new List<Server>();
                // Each top-level network becomes a Server whose Children are filled recursively.
                // Networks that FindByID would skip are still included here.
                foreach (NetworkInfo value in appInfo.fLttVnkiNY().Networks())
                {
                    list.Add(netInfoToServer(value));
                }

                result = list;
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(_logger, ResourceStrings.c4FyyTWpyJ(13520), ex, true);
            }

            return result;
        }

        public void Disconnect()
        {
            checked
            {
                try
                {
                    CheckServiceStart();
                    GetAppInfo().ConnectManager.Disconnect(false);
                }
                catch (Exception ex)
                {
                    throw ExceptionHelper.LogErrorAndRaiseFault(_logger, ResourceStrings.c4FyyTWpyJ(13544), ex, true);
                }
            }
        }

        public void Connect(int locationId)
        {
            checked
            {
                // Starts true, so unexpected exceptions are reported as fatal. It is cleared just
                // before throwing for an unknown location or for a state other than Disconnected.
                bool fatality = true;
                try
                {
                    CheckServiceStart();
                    AppHost appInfo = GetAppInfo();
                    ConnectManager connectManager = appInfo.ConnectManager;
                    // A connection is only attempted from the Disconnected state. Any other state
                    // fails with a non-fatal error.
                    if (connectManager.SexFfnLNNlO() == ConnectionState.Disconnected)
                    {
                        NetworkInfo networkInfo = FindByID(locationId, appInfo.fLttVnkiNY().Networks());
                        if (networkInfo == null)
                        {
                            fatality = false;
                            throw new Exception(ResourceStrings.c4FyyTWpyJ(13660));
                        }

                        // The exit host name is passed as null when the network has no Exit.
                        connectManager.OhgFf2eq21m(networkInfo.JHXS0Tqns4, networkInfo.Exit?.JHXS0Tqns4, appInfo.AppSettings.Settings.QEr7HuS9Hx, false, 0, null);
                    }
                    else
                    {
                        fatality = false;
                        throw new Exception(ResourceStrings.c4FyyTWpyJ(13568));
                    }
                }
                catch (Exception ex)
                {
                    throw ExceptionHelper.LogErrorAndRaiseFault(_logger, ResourceStrings.c4FyyTWpyJ(13732), ex, fatality);
                }
            }
        }

        private static NetworkInfo FindByID(int id, IEnumerable<NetworkInfo> networks)
        {
            // Each network is checked before its Children. A network for which cC8SzaG0h5 is true
            // is skipped together with its whole subtree. For example, an id that exists only
            // under a skipped parent yields null.
            foreach (NetworkInfo networkInfo in networks.Where(network => !network.cC8SzaG0h5))
            {
                if (networkInfo.tbLSpGV7eL == id)
                {
                    return networkInfo;
                }

                NetworkInfo networkInfo2 = FindByID(id, networkInfo.Children);
                if (networkInfo2 != null)
                {
                    return networkInfo2;
                }
            }

            // Connect turns this null into a non-fatal error.
            return null;
        }

        private static Server netInfoToServer(NetworkInfo networkInfo)
        {
            var end = new Server
            {
                DisplayName = networkInfo.DisplayName,
                Flag = networkInfo.Flag,
                HostName = networkInfo.JHXS0Tqns4,
                Id = networkInfo.tbLSpGV7eL
            };
            checked
            {
                foreach (NetworkInfo networkInfo2 in networkInfo.Children)
                {
                    end.Children.Add(netInfoToServer(networkInfo2));
                }

                return end;
            }
        }

        private static AppHost GetAppInfo()
        {
            return AppContextProvider.AcgXtRvWn();
        }

        private static void CheckServiceStart()
        {
            // The process list is a snapshot taken once per call. Any process whose path lookup
            // throws is skipped instead of failing the check.
            Process[] processesByName = Process.GetProcessesByName(ResourceStrings.c4FyyTWpyJ(13750));
            bool flag = false;
            for (int i = 0; i < processesByName.Length; i = checked(i + 1))
            {
                Process process = processesByName[i];
                try
                {
                    // A match needs the process name and the directory to agree, so a same-named
                    // process started from another folder does not count.
                    if (string.Equals(Path.GetDirectoryName(process.GetMainModuleFileName(1024)), AssemblyDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        flag = true;
                        break;
                    }
                }
                catch (Exception)
                {
                    // bypass
                }
            }

            // The exception propagates to the calling operation, which logs it and raises a fault.
            if (!flag)
            {
                throw new Exception(ResourceStrings.c4FyyTWpyJ(13780));
            }
        }

        public MessagingHostService()
        {
            // Both setup calls run before the logger is created.
            EnsureRuntime();
            EnsureEnvironment();
            _logger = LoggerFactory.Get(ResourceStrings.c4FyyTWpyJ(13838));
        }

        static MessagingHostService()
        {
            EnsureRuntime();
            EnsureEnvironment();
            // AssemblyDirectory is the folder this assembly was loaded from.
            AssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        internal static void EnsureRuntime()
        {
            ResourceStrings.gZsyKCjfi8();
        }

        internal static void EnsureEnvironment()
        {
            RuntimeBootstrap.wSpCEfIzPZUvn();
        }
    }
}
