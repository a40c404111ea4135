/*
 * Supplies the machine identifier by reading it from the log service's configuration.
 */
using App.Logging;

namespace MachineIdentity2
{
	class MachineIdProvider : Machine.IMachineIdentity
	{
		readonly ILogService _logService;

		public MachineIdProvider(ILogService logService)
		{
			_logService = logService;
		}

		public string GetMachineId()
		{
			return _logService.GetConfiguration().GetMachineId();
		}
	}
}
