using System;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace VpnClient
{
    /// <summary>The Service Control Manager calls the SoftEther connection makes on the client's service.</summary>
    internal static class ServiceControllerExtensions
    {
        public static bool IsServiceInstalled(string name)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == name);
        }

        /// <summary>The installed service of that name, or null.</summary>
        public static ServiceController GetService(string name)
        {
            return IsServiceInstalled(name) ? new ServiceController(name) : null;
        }

        /// <summary>The command line the service runs, as the registry keeps it.</summary>
        public static string GetImagePath(this ServiceController service)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.ServiceName))
                return key?.GetValue("ImagePath") as string;
        }

        public static bool IsRunning(this ServiceController service)
        {
            service.Refresh();
            return service.Status == ServiceControllerStatus.Running;
        }

        /// <summary>False when the status was not reached in time.</summary>
        public static bool WaitForStatusEx(this ServiceController service, ServiceControllerStatus status, int milliseconds)
        {
            try
            {
                service.WaitForStatus(status, TimeSpan.FromMilliseconds(milliseconds));
                return true;
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return false;
            }
        }

        public static bool WaitForRunning(this ServiceController service, int milliseconds)
        {
            return service.WaitForStatusEx(ServiceControllerStatus.Running, milliseconds);
        }
    }
}
