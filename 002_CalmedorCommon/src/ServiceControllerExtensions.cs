using System;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Calmedor.Common
{
    /// <summary>
    /// The Service Control Manager look-ups the GUI's service checks and the engine's SoftEther client call.
    /// </summary>
    public static class ServiceControllerExtensions
    {
        public static bool IsServiceInstalled(this string serviceName)
        {
            return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Null when no service of that name is installed.</summary>
        public static ServiceController GetService(this string serviceName)
        {
            return serviceName.IsServiceInstalled() ? new ServiceController(serviceName) : null;
        }

        /// <summary>The service's command line as registered, or null.</summary>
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

        /// <summary>False when the status was not reached within the given milliseconds.</summary>
        public static bool WaitForStatusEx(this ServiceController service, ServiceControllerStatus status, int timeoutMilliseconds)
        {
            try
            {
                service.WaitForStatus(status, TimeSpan.FromMilliseconds(timeoutMilliseconds));
                return true;
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return false;
            }
        }

        public static bool WaitForRunning(this ServiceController service, int timeoutMilliseconds)
        {
            return service.WaitForStatusEx(ServiceControllerStatus.Running, timeoutMilliseconds);
        }
    }
}
