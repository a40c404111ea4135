using System.Collections.Generic;
using Hosting;
using Calmedor.ComLib;
using Calmedor.Common.Rpc;
using Configuration;
using ConfigurationService;
using LoggingService;
using NetworkService;
using VpnServiceHost;

namespace Services;

internal class ServiceRegistry : ServiceInterfacesManager
{
    public ServiceRegistry(string baseAddress)
        : base(baseAddress)
    {
    }

    protected override IEnumerable<ServiceDesc> GetServices()
    {
        return EnumerateServices();
    }

    public static IEnumerable<ServiceDesc> EnumerateServices()
    {
        // Each endpoint is the pipe base with its suffix, exactly where the client opens it. The list is lazy,
        // so each enumeration builds new descriptors.
        var pipe = GlobalConfig.Get(ConfigConsts.ServicePipeBaseAddr);
        yield return new ServiceDesc(typeof(LogRelay), typeof(ILog), pipe + ".Log");
        yield return new ServiceDesc(typeof(VpnConfigurationService), typeof(IConfiguration), pipe + ".Configuration");
        yield return new ServiceDesc(typeof(NetworkAdapterService), typeof(INetwork), pipe + ".Network");
        yield return new ServiceDesc(typeof(VpnConnectionService), typeof(IConnection), pipe + ".Connection");
    }
}
