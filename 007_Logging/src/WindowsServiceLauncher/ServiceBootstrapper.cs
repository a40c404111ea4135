/*
 * Runs the program either as a Windows service or, when launched interactively with arguments, as
 * a tool that uninstalls, installs or starts that service. Main first routes unhandled AppDomain
 * exceptions and unobserved task exceptions to the logger, then branches on
 * Environment.UserInteractive. Init acts on its flags in a fixed order: uninstall, then install,
 * then restart, so one command line can combine them. Install and uninstall each try the
 * framework's installer utility first and fall back to driving ProjectInstaller directly, using
 * IsServiceInstalled to decide whether the fallback is needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.VpnLib.Helpers;

using Configuration;

namespace WindowsServiceLauncher
{
    internal class ServiceBootstrapper
    {
        private static readonly ILogger Logger = Log.Create("main");
        /// <summary>
        /// Takes the name from the first ServiceInstaller inside ProjectInstaller; if there is none
        /// it is null, and IsServiceInstalled then matches no service.
        /// </summary>
        private static readonly string ServiceName = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Select(i => i.ServiceName).FirstOrDefault();

        private static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, ea) => 
            Logger.ErrorWithSentry("Something bad happened", (Exception)ea.ExceptionObject);
            TaskScheduler.UnobservedTaskException += (s, ea) => 
            Logger.ErrorWithSentry("Something bad happened in Task", ea.Exception.GetBaseException());

            if (Environment.UserInteractive)
            {
                // Run interactively without arguments, the program does nothing and exits with
                // code 0.
                if (args.Length == 0)
                {
                    return 0;
                }
                try
                {
                    Init(args);
                    return 0;
                }
                catch
                {
                    // Any exception from Init becomes exit code -1 and is not logged here.
                    return -1;
                }
            }
            else
            {
                // Under the service control manager, Run blocks until the service stops.
                ServiceBase.Run(new WindowsService());
                return 0;
            }
        }

        private static void Init(string[] args)
        {
            // Flags are matched as exact whole arguments; note that "/restart" uses a slash while
            // the others use double dashes.
            if (args.Contains("--uninstall"))
            {
                PerformUninstall();
                // This runs whenever the uninstall flag is given, whether or not the service was
                // registered.
                NetworkHelper.UninstalNF();
            }
            if (args.Contains("--install"))
            {
                PerformInstall();
            }
            if (args.Contains("/restart"))
            {
                StartService();
            }
        }

        /// <summary>
        /// Calls to this method are compiled only into DEBUG builds. It hosts every registered
        /// service on the configured endpoint until a key is pressed.
        /// </summary>
        [Conditional("DEBUG")]
        private static void ConsoleMode()
        {
            Console.WriteLine("Starting SDK Host...");

            //SDK
            var binding = (Binding)ServiceInterfacesManager.GetServicesBinding();
            var hosts = new List<ServiceHost>();
            foreach (var service in ServiceRegistry.GetServices())
            {
                var host = new ServiceHost(service.ServiceType, new Uri(Configuration.GlobalConfig.Get(Config.VpnControlServiceEndpoint)));
                host.AddServiceEndpoint(service.Contract, binding, service.Address);
                host.Faulted += (sender, e) =>
                {
                    var svcHost = (ServiceHost)sender;
                    if (svcHost.State == CommunicationState.Faulted)
                    {
                        svcHost.Abort();
                        svcHost.Open();
                    }
                };
                hosts.Add(host);
                host.Open();
            }
            Console.WriteLine("SDK Host is running.");
            Console.WriteLine("Press <ENTER> to terminate SDK Host...");
            Console.ReadKey();
            foreach (var host in hosts)
            {
                host.Close();
            }
        }

        private static void PerformInstall()
        {
            // Removing any existing registration first means running the install flag again
            // re-registers the service rather than failing because it already exists.
            PerformUninstall();
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            Try.Catch(() => ManagedInstallerClass.InstallHelper(new[] { assemblyPath }));
            // If the installer utility registered the service, the direct ProjectInstaller path is
            // skipped. Otherwise it serves as a second attempt, and its failures propagate.
            if (IsServiceInstalled())
            {
                return;
            }
            try
            {
                var installer = new ProjectInstaller();
                installer.Context = new InstallContext();
                // The "assemblypath" parameter tells the installer which executable the service
                // entry should launch.
                installer.Context.Parameters.Add("assemblypath", assemblyPath);
                installer.Install(new Hashtable());
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void PerformUninstall()
        {
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            // The utility is asked to remove the service only if it is registered. The second
            // check then decides whether a direct ProjectInstaller uninstall is still needed.
            if (IsServiceInstalled())
            {
                Try.Catch(() => ManagedInstallerClass.InstallHelper(new[] { "/u", assemblyPath }));
            }
            if (!IsServiceInstalled())
            {
                return;
            }
            try
            {
                var installer = new ProjectInstaller();
                installer.Context = new InstallContext();
                installer.Context.Parameters.Add("assemblypath", assemblyPath);
                // A null saved state is passed, and any exception from this fallback is swallowed
                // by the empty catch below.
                installer.Uninstall(null);
            }
            catch (Exception)
            {
            }
        }

        #region SERVICE INSTALL/UNINSTALL
        static bool IsServiceInstalled()
        {
             // Uses an ordinal, case-sensitive string comparison against the name taken from the
             // installer.
             return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);
        }
        #endregion

        static void StartService()
        {
            using (var sc = new ServiceController(ServiceName))
            {
                Try.Catch(() => sc.Start());
            }
            // Start only issues the start request and does not wait for the Running state. The
            // two-second sleep gives the service time to come up before the process exits.
            Thread.Sleep(2000);//give service a chance to be launched on some really fast systems
        }
    }
}
