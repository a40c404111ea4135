/*
 * Controls one Windows service, whose name comes from global configuration, and a helper
 * executable beside the running assembly. IsRunning is true only if the service is installed, not
 * stopped or stopping, and its image path resolves to the helper. WaitForStatus2 escalates in
 * steps: an optional wait, then Start, then an optional elevated helper launch, each followed by a
 * bounded wait. StartService only launches the helper with a different argument and checks nothing
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Calmedor.Common;
using System.Security.Cryptography;
using Services.Windows;

namespace ServiceControl
{
  internal class ServiceHandler : IWindowsService
  {
    private readonly string name;
    private static readonly string HelperPath;

    public string Name => this.name;

    public bool IsRunning()
    {
      if (!ServiceControllerExtensions.IsServiceInstalled(this.name))
        return false;
      using (ServiceController serviceController = this.GetController())
      {
        // A starting service counts as running: the caller waits for Stopped with no timeout.
        serviceController.Refresh();
        if (serviceController.Status == ServiceControllerStatus.Stopped || serviceController.Status == ServiceControllerStatus.StopPending)
          return false;
        // The image path may be wrapped in quotes; they are trimmed before FileInfo expands it to
        // a full path for the case-insensitive match against HelperPath.
        string imagePath = ServiceControllerExtensions.GetImagePath(serviceController)?.Trim('"');
        return (imagePath != null && string.Equals(new FileInfo(imagePath).FullName, ServiceHandler.HelperPath, StringComparison.OrdinalIgnoreCase));
      }
    }

    public ServiceController GetController()
    {
      return ServiceControllerExtensions.GetService(this.name);;
    }

    public void SetStatus(ServiceControllerStatus status)
    {
      using (ServiceController serviceController = this.GetController())
      {
        if (serviceController == null)
          return;
        try
        {
          // WaitForStatus with no timeout blocks until the status is reached, and any exception is
          // swallowed, so SetStatus never reports failure.
          serviceController.WaitForStatus(status);
        }
        catch (Exception ex)  
        {
        }
      }
    }

    public bool WaitForStatus2(bool useHelper = true, bool waitFirst = true)
    {
      bool result;
      using (ServiceController serviceController = this.GetController())
      {
        if (serviceController == null)
          result = false;
        else if (serviceController.IsRunning())
          result = true;
        else
        {
          // With waitFirst, a service that is already starting gets one WaitForRunning(10000)
          // before Start is called.
          if(waitFirst)
          {
            if(serviceController.WaitForRunning(10000)) {
              return true;
            }
          }
          try
          {
            // An exception from Start is swallowed so control reaches the IsRunning re-check
            // below, which also catches a service started by someone else meanwhile.
            serviceController.Start();
            if (serviceController.WaitForRunning(10000))
              return true;
          }
          catch (Exception ex)  
          {
          }
          if (serviceController.IsRunning())
            result = true;
          else if (!useHelper)
            result = false;
          else
          {
            try
            {
              var psi = new ProcessStartInfo(ServiceHandler.HelperPath, ResourceLoader.Resources.GetString(20712));
              // The runas verb with UseShellExecute asks Windows to run the helper elevated; if
              // the launch fails or is declined, the empty catch ignores it.
              psi.Verb = "runas";
              psi.UseShellExecute = true;
              psi.WindowStyle = ProcessWindowStyle.Hidden;
              Process.Start(psi).WaitForExit(30_000);
            }
            catch (Exception ex)  
            {
            }
            // Success is judged only by this final wait, not by the helper's exit code, and the
            // helper wait is capped at 30000 milliseconds.
            result = serviceController.WaitForRunning(10000);
          }
        }
      }
      return result;
    }

    public void StartService()
    {
      try
      {
        // Same elevated, hidden helper launch as in WaitForStatus2 but with another resource
        // argument; neither its exit code nor the service state is checked.
        var psi = new ProcessStartInfo(ServiceHandler.HelperPath, ResourceLoader.Resources.GetString(20728));
        psi.Verb = "runas";
        psi.UseShellExecute = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(psi).WaitForExit(30_000);
      }
      catch (Exception ex)  
      {
      }
    }

    /// <summary>
    /// The service name is read once per instance from configuration under a resource-text key.
    /// </summary>
    public ServiceHandler() => this.name = Configuration.GlobalConfig.Get(ResourceLoader.Resources.GetString(20750));

    static ServiceHandler()
    {
      // HelperPath is computed once per process: the executing assembly's directory joined with
      // the file name configured under that key.
      ServiceHandler.HelperPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Configuration.GlobalConfig.Get("Calmedor Helper Service.exe"));
    }
  }
}
