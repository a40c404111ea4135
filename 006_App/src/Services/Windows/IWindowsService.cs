/*
 * Wraps a named Windows service to check whether it is running, expose its ServiceController, set
 * or wait for a status, and start it.
 */
using System.ServiceProcess;
namespace Services.Windows;

internal interface IWindowsService
{
	string Name { get; }

	bool IsRunning();

	ServiceController GetController();

	void SetStatus(ServiceControllerStatus status);

	bool WaitForStatus2(bool firstOption = true, bool secondOption = true);

	void StartService();
}
