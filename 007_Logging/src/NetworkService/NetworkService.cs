/*
 * Exposes session-scoped operations on the public external adapter in the shared service context:
 * flushing its ARP cache and reading its MAC address. Any exception is logged and rethrown as the
 * fault that ExceptionHelper.LogErrorAndRaiseFault returns.
 */
using System;
using System.ServiceModel;
using Calmedor.Common.Rpc;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using kq71yJ2SKIgXWXw13eW;
using s0FYfZ7DOpiFQI5Hd9;
namespace NetworkService
{
	/// <summary>
	/// With ConcurrencyMode.Multiple, calls within one session may run at once on this instance.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
	internal class NetworkService : tAK265kGikIgKiCl01, INetwork
	{
		/// <summary>
		/// Held as object and cast to ServiceContext at each use, so a failed cast is reported like
		/// any other error.
		/// </summary>
		private readonly object serviceContext;
		public void FlushArpCache()
		{
			try
			{
				((ServiceContext)serviceContext).Configuration.PublicExternAdapter.FlushArpCache();
			}
			catch (Exception ex)
			{
				throw ExceptionHelper.LogErrorAndRaiseFault(TQRcS3wpZK(), bJc6vW2lTpuErovyExQ.nkU2ZdN2UR(1926), ex, true);
			}
		}
		public string GetMacAddress()
		{
			string result = null;
			try
			{
				// The adapter is cast to IPublicNetworkAdapter to read MacAddress.
				result = ((IPublicNetworkAdapter)((ServiceContext)serviceContext).Configuration.PublicExternAdapter).MacAddress;
			}
			catch (Exception ex)
			{
				throw ExceptionHelper.LogErrorAndRaiseFault(TQRcS3wpZK(), bJc6vW2lTpuErovyExQ.nkU2ZdN2UR(1956), ex, true);
			}
			return result;
		}
	}
}
