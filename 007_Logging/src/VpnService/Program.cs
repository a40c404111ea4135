/*
 * Serves as the entry point of the VPN Windows service executable and picks its role from how it
 * was launched. Under the service control manager it hands control to VpnService2. Run
 * interactively with no arguments, it hosts every registered WCF service in the console until a
 * key is pressed. With arguments, it installs, removes or starts the Windows service. Install and
 * removal both try ManagedInstallerClass first and fall back to WindowsServiceInstaller only when
 * the service list shows the first attempt had no effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Hosting;
using Configuration;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.VpnLib.Helpers;
using ServiceInstallers;
using ServiceContextCache;
using Calmedor.VpnLib;
using Services;
using NetworkHelper = Calmedor.VpnLib.Helpers.NetworkHelper;
using WindowsService;

namespace VpnService
{
    internal class Program
    {
        // The service's loggers write through Calmedor.Common.Logging.Logger. Set here, before the logger
        // below is made: the type's field initializers may run before Main does.
        private static readonly Func<string, ILogger> LoggerCreator = LoggerFactory.Creator = name => new Logger(name);
        private static readonly ILogger Logger = LoggerFactory.Get("Calmedor.CalmeDorService");
        /// <summary>
        /// Read once at type initialization; both the installed-service check and the start request
        /// match services by this name.
        /// </summary>
        private static readonly string ServiceName = GlobalConfig.Get(ConfigConsts.ServiceName);

        private static int Main(string[] args)
        {
            // Registered before any branch so that crashes in service, console and command-line
            // modes all reach the error log.
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
                Logger.ErrorWithSentry("Unhandled exception", (Exception) eventArgs.ExceptionObject, null, null);

            TaskScheduler.UnobservedTaskException += (sender, eventArgs) =>
                Logger.ErrorWithSentry("Unobserved task exception", eventArgs.Exception.GetBaseException(), null, null);

            // A process started by the service control manager is not user-interactive, so this is
            // the service path; Run blocks until the service stops.
            if (!Environment.UserInteractive)
            {
                ServiceBase.Run(new VpnService2());
                return 0;
            }

            if (args.Length == 0)
            {
                StartCalmeDorServiceInConsole();
                return 0;
            }

            // Any exception from the command-line actions becomes exit code -1; success is 0.
            int resCode;
            try
            {
                PerformCommandLineActions(args);
                resCode = 0;
            }
            catch
            {
                resCode = -1;
            }
            return resCode;
        }

        /// <summary>
        /// Without the DEBUG symbol the compiler drops calls to this method, so an interactive
        /// launch with no arguments then returns 0 without hosting anything.
        /// </summary>
        [Conditional("DEBUG")]
        private static void StartCalmeDorServiceInConsole()
        {
            Console.WriteLine("Opening services...");
            ServiceContextRegistry.ContextFactory = () => new ServiceContext();

            var binding = ServiceInterfacesManager.GetServicesBinding();
            var services = new List<ServiceHost>();

            var serviceDescs = ServiceRegistry.EnumerateServices();
            // Each registered service gets its own host on the configured pipe base address, with
            // its endpoint address taken relative to that base.
            foreach (var serviceDesc in serviceDescs)
            {
                var serviceHost = new ServiceHost
                    (serviceDesc.ServiceType, new Uri(GlobalConfig.Get(ConfigConsts.ServicePipeBaseAddr)));
                serviceHost.AddServiceEndpoint
                    (serviceDesc.Contract, binding, serviceDesc.Address);
                serviceHost.Faulted += ServiceHostOnFaulted;
                services.Add(serviceHost);
                serviceHost.Open();
            }

            Console.WriteLine("Calmedor VPN core service is running.");
            Console.WriteLine("Press any key to shutdown the service...");
            Console.ReadKey();

            foreach (var serviceHost in services)
                serviceHost.Close();
        }

        private static void ServiceHostOnFaulted(object sender, EventArgs eventArgs)
        {
            var serviceHost = (ServiceHost) sender;

            // Only a host that is actually in the Faulted state is replaced.
            if (serviceHost.State != CommunicationState.Faulted)
                return;

            // A faulted host cannot be reopened in place, so it is aborted to release its
            // channels and a new host with the same endpoints is opened.
            serviceHost.Abort();
            var newHost = new ServiceHost(serviceHost.Description.ServiceType, serviceHost.BaseAddresses.ToArray());
            foreach (var endpoint in serviceHost.Description.Endpoints)
                newHost.AddServiceEndpoint(endpoint.Contract.ContractType, endpoint.Binding, endpoint.Address.Uri);
            // The replacement gets the same handler, so it is also rebuilt if it faults later.
            newHost.Faulted += ServiceHostOnFaulted;
            newHost.Open();
        }

        private static void PerformCommandLineActions(string[] args)
        {
            // The three checks are independent and run in this order, so one call with all three
            // switches removes, reinstalls and then starts the service; an exception skips the
            // remaining steps.
            if (args.Contains(CommandLineParams.Unconfigure))
            {
                Unconfigure();
                NetworkHelper.UninstalNF();
            }

            if (args.Contains(CommandLineParams.Configure))
            {
                Configure();
            }

            if (args.Contains("start"))
            {
                StartService();
            }
        }

        private static bool ServiceIsInstalled()
        {
            return ServiceController.GetServices().Any(e => e.ServiceName == ServiceName);
        }

        private static void Configure()
        {
            // Removing any existing installation first makes configure act as a reinstall of the
            // executable at its current location.
            Unconfigure();
            var path = Assembly.GetExecutingAssembly().Location;

            Try.Catch(() => ManagedInstallerClass.InstallHelper(new[] {path}));

            // The service list decides whether the fallback is needed; if the helper registered
            // the service, nothing more is done.
            if (ServiceIsInstalled())
                return;

            try
            {
                var installer = new WindowsServiceInstaller {Context = new InstallContext()};
                // The fallback installer receives the executable path through its context
                // parameters.
                installer.Context.Parameters.Add(CommandLineParams.Context, path);
                installer.Install(new Hashtable());
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void Unconfigure()
        {
            var path = Assembly.GetExecutingAssembly().Location;

            // Nothing is done when no service with the configured name exists.
            if (!ServiceIsInstalled())
                return;

            Try.Catch(() => ManagedInstallerClass.InstallHelper(new[] {"/u", path}));

            // If the helper removed the service, the fallback is skipped; errors from the fallback
            // are ignored so that configure can still go on to install.
            if (!ServiceIsInstalled())
                return;

            try
            {
                var installer = new WindowsServiceInstaller();
                installer.Context = new InstallContext();
                installer.Context.Parameters.Add(CommandLineParams.Context, path);
                installer.Uninstall(null);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        private static void StartService()
        {
            // Start only asks the service control manager to start the service and does not wait
            // for it to run; the pause below then delays process exit by two seconds.
            using (var controller = new ServiceController(ServiceName))
                Try.Catch(() => controller.Start());

            Thread.Sleep(2000);
        }
    }
}
