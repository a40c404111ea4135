/*
 * Wraps one named Windows service: checks whether it is running, returns its ServiceController,
 * and sets, starts or stops it.
 */
using System.ServiceProcess;

namespace App.Services
{
    internal interface IWindowsService
    {
        string Name { get; }

        bool IsServiceRunning();

        ServiceController GetController();

        void SetServiceStatus(ServiceControllerStatus status);

        bool StartService(bool waitForStart = true, bool logErrors = true);

        void StopService();
    }
}
