/*
 * Wraps one Windows service whose name and helper-tool path come from global configuration.
 * IsServiceRunning treats the service as running only if it is active and its registered binary is
 * that tool. StartService escalates in steps: wait, start, then run the tool elevated to install.
 * StopService runs the same tool elevated with an uninstall argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using App.Services;
using Calmedor.Common;
using ResourceLoader;

namespace ServiceWatcher;

internal class ManagedService : IWindowsService
{
    public string Name => _serviceName;

    /// <summary>
    /// Returns false when the service isn't installed or has no image path, so a same-named service
    /// registered to another binary also reads as not running.
    /// </summary>
    public bool IsServiceRunning()
    {
        if (!_serviceName.IsServiceInstalled())
            return false;

        using var service = GetController();

        string fileName = service.GetImagePath();

        if (fileName == null)
            return false;

        fileName = fileName.Trim('"');

        // Image paths with spaces are stored quoted, so quotes are stripped first;
        // FileInfo.FullName normalises the path so a relative or differently formed path still
        // matches, and case is ignored because Windows paths are case-insensitive.
        // A starting service counts as running: the caller waits for Stopped with no timeout.
        service.Refresh();
        return service.Status != ServiceControllerStatus.Stopped &&
               service.Status != ServiceControllerStatus.StopPending &&
               string.Equals(new FileInfo(fileName).FullName, _toolPath,
                             StringComparison.OrdinalIgnoreCase);
    }

    public ServiceController GetController() => _serviceName.GetService();

    /// <summary>
    /// Blocks with no timeout until the status is reached; a null controller is skipped and
    /// exceptions are swallowed.
    /// </summary>
    public void SetServiceStatus(ServiceControllerStatus status)
    {
        using var service = GetController();

        try
        {
            service?.WaitForStatus(status);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Worst case waits 10 s for a pending start, 10 s after Start, up to 30 s for the installer,
    /// then 10 s more: about 60 s in all. Returns false at once if no controller exists.
    /// </summary>
    public bool StartService(bool isInstalleAllowed = true, bool waitForRunning = true)
    {
        using var service = GetController();

        if (service == null)
            return false;

        if (service.IsRunning())
            return true;

        if (waitForRunning && service.WaitForRunning(_ServiceStartTimeout))
            return true;

        try
        {
            service.Start();

            if (service.WaitForRunning(_ServiceStartTimeout))
                return true;
        }
        catch (Exception)
        {
            // ignored
        }

        if (service.IsRunning())
            return true;

        if (!isInstalleAllowed)
            return false;

        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(_toolPath, StringResources.GetString(23322));
            // With UseShellExecute, the "runas" verb asks Windows for elevation; declining throws,
            // and the catch below ignores it.
            startInfo.Verb                 = "runas";
            startInfo.UseShellExecute      = true;
            startInfo.WindowStyle          = ProcessWindowStyle.Hidden;
            Process.Start(startInfo).WaitForExit(30 * 1000);
        }
        catch (Exception)
        {
            // ignored
        }

        return service.WaitForRunning(_ServiceStartTimeout);
    }

    /// <summary>
    /// Bypasses the service controller entirely, does not wait for Stopped and returns no result.
    /// </summary>
    public void StopService()
    {
        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(_toolPath, "VPNUninstall MESmartDNS");
            startInfo.Verb                 = "runas";
            startInfo.UseShellExecute      = true;
            startInfo.WindowStyle          = ProcessWindowStyle.Hidden;
            Process.Start(startInfo).WaitForExit(30 * 1000);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Milliseconds, so 10 seconds per wait.
    /// </summary>
    private const int _ServiceStartTimeout = 10 * 1000;

    private readonly string _serviceName = Configuration.GlobalConfig.Get("SmartDNS.ServiceName");
    /// <summary>
    /// Resolved once, relative to the directory of the running assembly, so the tool must sit
    /// beside it.
    /// </summary>
    private static readonly string _toolPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                                                       Configuration.GlobalConfig.Get("SmartDNS.ToolPath"));
}
