/*
 * Gets the machine id by asking the object that the service host's zKaYMc2y82 call returns, on
 * every call.
 */
using Calmedor.Common;
using Calmedor.Common.GUI;
using Calmedor.Common.GUI.Interop;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Newtonsoft.Json.Linq;
using QMtUGEGujYSkoVq4fDC;
using rBHjPEfqmw4RtHPr9aR;
using YGTSu9GM9hoLlmeAXtG;

namespace MachineIdentity
{
	internal class MachineIdProvider : cMVyY6GObo1P6ilkT05
	{
		public MachineIdProvider(IServiceHost b)
		{
			serviceHost = b;
		}

		/// <summary>
		/// Nothing is cached, so each call goes through the service host again.
		/// </summary>
		public string GetMachineId()
		{
			return serviceHost.zKaYMc2y82().GetMachineId();
		}

		private readonly IServiceHost serviceHost;
	}
}
