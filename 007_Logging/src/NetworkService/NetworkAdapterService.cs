using System;
using System.ServiceModel;
using Calmedor.VpnLib;
using Calmedor.ComLib;
using Calmedor.Common.Rpc;
using Calmedor.VpnLib.Settings;
using Lifecycle;
using ServiceContextCache;

namespace NetworkService
{
    /// <summary>
    /// One instance per session; concurrent calls are allowed and both operations only read the
    /// shared configuration.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = true)]
    class NetworkAdapterService : DisposableService, INetwork
    {
        private readonly ServiceContext serviceContext;

        public NetworkAdapterService()
            : base(nameof(NetworkAdapterService))
        {
            serviceContext = ServiceContextRegistry.GetOrCreateContext(null, out _);
        }

        /// <summary>
        /// Works on the public external adapter only; any failure becomes a logged fault for the
        /// client.
        /// </summary>
        public void FlushArpCache()
        {
            try
            {
                serviceContext.Configuration.PublicExternAdapter.FlushArpCache();
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), @"Flush Arp failed", ex, true);
            }
        }

        /// <summary>
        /// Returns the MAC address of the same adapter whose ARP cache is flushed; failures are
        /// reported as faults.
        /// </summary>
        public string GetMacAddress()
        {
            try
            {
                return serviceContext.Configuration.PublicExternAdapter.MacAddress;
            }
            catch (Exception ex)
            {
                throw ExceptionHelper.LogErrorAndRaiseFault(GetLogger(), @"Failed to get MAC address", ex, true);
            }
        }
    }
}
