/*
 * Runs the process as a Windows service, as a console host for WCF services, or as a command-line
 * tool that uninstalls, installs or starts the service. Main first routes unhandled exceptions,
 * unobserved task exceptions and Sentry errors to one shared logger. It then picks a mode from
 * Environment.UserInteractive and the argument count. Installing relies on HasService to decide
 * whether the ProjectInstaller fallback is needed. An exception that escapes ProcessCommandLine
 * becomes exit code -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Calmedor.Common;

using System.ServiceModel;
using System.ServiceModel.Channels;

using Try = Calmedor.Common.Try;

namespace ServiceHostApp
{
  // --
  internal class HostBootstrap
  {
#region Fields
    /// <summary>
    /// Created in the static constructor, so it exists before Main registers any handler that uses
    /// it.
    /// </summary>
    static readonly Logger logger;
#endregion
#region Ctors
    // ctors
    [MethodImpl(MethodImplOptions.NoInlining)] static HostBootstrap()
    {
      logger = new Logger(GetResourceString(220), GetResourceString(236));
    }
#endregion
#region Methods
    // --
    [MethodImpl(MethodImplOptions.NoInlining)] static internal string GetResourceString(int index)
    {
      // The looked-up value is cast to string, so a non-string entry throws InvalidCastException.
      return (string)StringResources.fotp6sEhNy8y8hLxjN.BjC6IPOekO(index);
    }

    // --
    [MethodImpl(MethodImplOptions.NoInlining)] static int Main(string[] args)
    {
      AppDomain.CurrentDomain.UnhandledException +=
        delegate (object s, UnhandledExceptionEventArgs ea)
        {
          logger.Exception((Exception)ea.ExceptionObject, GetResourceString(2788), true);
        };

      TaskScheduler.UnobservedTaskException += delegate (object s, UnobservedTaskExceptionEventArgs ea)
      {
        // GetBaseException unwraps the AggregateException to its innermost cause before logging.
        logger.Exception(ea.Exception.GetBaseException(), GetResourceString(2826), true);
      };

      SentryLogger.Me.OnSentryExceptionOccured += delegate(Exception exc)
      {
        logger.Debug(GetResourceString(2874)+exc.Message);
      };

      // A non-interactive session is taken to mean the service control manager started the
      // process.
      if (!Environment.UserInteractive)
      {
        // Running as service
        ServiceBase.Run(new WindowsServiceHost());
      }
      else
      {
        // Because RunConsoleHost is marked Conditional("DEBUG"), builds without DEBUG drop this
        // call, and an interactive run without arguments just returns 0.
        if (args.Length == 0)
        {
          RunConsoleHost();
        }
        else
        {
          try
          {
            ProcessCommandLine(args);
          }
          catch
          {
            // Any failure from install, uninstall or restart is turned into exit code -1 without
            // being logged here.
            return -1;
          }
        }
      }
      return 0;      
    }
    // --
    [MethodImpl(MethodImplOptions.NoInlining)] static void ProcessCommandLine(string[] args)
    {
      // Each switch is checked on its own, in this fixed order, so uninstall and install flags
      // given together run uninstall first. Contains matches whole arguments exactly and is
      // case-sensitive.
      if (args.Contains(GetResourceString(138)))
        UninstallService();
      if (args.Contains(GetResourceString(146)))
        InstallService();
      if (args.Contains(GetResourceString(154)))
        RestartService();
    }
    // --
    [MethodImpl(MethodImplOptions.NoInlining)] static void InstallService()
    {
      // Any existing registration is removed first, so installing starts from a state with no
      // service present.
      UninstallService();
      string path = Assembly.GetExecutingAssembly().Location;
      Try.Catch(() =>
      {
        System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { path });
      }
      );
      // The fallback runs only if the helper left no service under the expected name.
      if (!HasService())
      {// not registered by the install helper, install directly
        try
        {
          ProjectInstaller installer = new ProjectInstaller();
          installer.Context = new InstallContext();
          installer.Context.Parameters.Add(GetResourceString(170), path);
          installer.Install(new System.Collections.Hashtable());
        }
        catch (Exception)
        {
          // Rethrown so that the failure reaches Main and yields -1.
          throw;
        }
      }
    }

    // --
    [MethodImpl(MethodImplOptions.NoInlining)] static void UninstallService()
    {
      string path = Assembly.GetExecutingAssembly().Location;
      if (HasService())
      {
        Try.Catch(() =>
        {
          System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { GetResourceString(2914), path });
        }
        );
      }

      // Checked again because the helper may not have removed the service. Errors from this second
      // attempt are ignored.
      if (HasService())
      {
        try // Uninstall service
        {
          ProjectInstaller installer = new ProjectInstaller();
          installer.Context = new InstallContext();
          installer.Context.Parameters.Add(GetResourceString(170), path);
          installer.Uninstall(null);
        }
        catch (Exception)
        {
        }
      }
    }
    // --
    [MethodImpl(MethodImplOptions.NoInlining)] static bool HasService()
    {
      // Compares each service name with == against the resource name, which is case-sensitive.
      return ServiceController.GetServices().Any(e => e.ServiceName == GetResourceString(198));
    }
    // --
    [MethodImpl(MethodImplOptions.NoInlining)] static void RestartService()
    {
      using (var service = new ServiceController(GetResourceString(198)))
      {
        Try.Catch(() =>
        {
          service.Start();
        }
        );
      }
      // Waits 2000 ms after the start request before returning.
      System.Threading.Thread.Sleep(2000);
    }
    // --
    [MethodImpl(MethodImplOptions.NoInlining), Conditional("DEBUG")] static void RunConsoleHost()
    {
      Console.WriteLine(GetResourceString(0));
      List<ServiceHost> list = new List<ServiceHost>();
      EventHandler onServiceFaulted = null;
      // The handler is first declared as null so that the lambda can subscribe itself to each
      // replacement host. A faulted host cannot be reopened, so it is aborted and rebuilt with the
      // same type, base addresses and endpoints. Swapping the rebuilt host in at the same list
      // index lets the final Close loop close the live host.
      onServiceFaulted = delegate(object sender, EventArgs e)
      {
        var s = (ServiceHost)sender;
        if(s.State == CommunicationState.Faulted)
        {
          s.Abort();
          var host = new ServiceHost(s.Description.ServiceType, s.BaseAddresses.ToArray());
          foreach (var ep in s.Description.Endpoints)
            host.AddServiceEndpoint(ep.Contract.ContractType, ep.Binding, ep.Address.Uri);
          host.Faulted += onServiceFaulted;
          list[list.IndexOf(s)] = host;
          host.Open();
        }
      };
      // One binding instance is shared by every endpoint created below.
      var addr = (Binding)ServiceCatalog.tocr05VT8();

      foreach (var i in ServiceCatalog.XMNGELk0F())
      {
        // Create the ServiceHost.
        var host = new ServiceHost(i.XKJxHPnLG(), new Uri((string)vpnsvc.Properties.Resources.Nu7rWBp01r()));
        // WCF resolves the endpoint address string against the base address when the string is
        // relative.
        host.AddServiceEndpoint(i.XqW0NURPo(), addr, (string)i.vR825hiN5());
        host.Faulted += onServiceFaulted;
        list.Add(host);
        // Open the ServiceHost to start listening for messages.
        host.Open();
      }
      // The service can now be accessed.
      Console.WriteLine(GetResourceString(40));
      Console.WriteLine(GetResourceString(86));
      // Blocks until a key is pressed, then closes every host in the list.
      Console.ReadKey();
      // Close the ServiceHost.
      foreach (var i in list)
      {
        i.Close();
      }
    }
#endregion
  }
}
