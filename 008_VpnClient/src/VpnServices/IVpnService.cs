using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;

namespace VpnServices
{
	/// <summary>
	/// One contract for the firewall helpers, connection state, service lookup and updater.
	/// </summary>
	internal interface IVpnService
	{
		VpnFirewall.CallWrappers HideFirewall { get; }

		UyG2JVo089K6gKdhkXV.ConnectionContext ServiceState { get; }

		XCUgGSCQokEpNpp42En.ItemCollection GetServiceInfo(string serviceName);

		bEFCI94QChSJkbi1DHk.VpnUpdater SoftEtherVpnUpdater { get; }
	}
}
