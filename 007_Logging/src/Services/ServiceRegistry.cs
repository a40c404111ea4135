using System.Collections.Generic;
using Calmedor.Common.Rpc;

namespace Services;

internal class ServiceRegistry : ServiceInterfacesManager
{
    protected override IEnumerable<ServiceDesc> GetServices()
    {
        return EnumerateServices();
    }

    public static IEnumerable<ServiceDesc> EnumerateServices()
    {
        // Every interface is listed with the same pipe address string. The list is lazy, so each
        // enumeration builds new descriptors.
        yield return new ServiceDesc(typeof(IProtocolStatusProxy), typeof(EngineEvents), "rpc_pipe_name");
        yield return new ServiceDesc(typeof(IManagement), typeof(ManagementAccess), "rpc_pipe_name");
        yield return new ServiceDesc(typeof(IUI), typeof(UIAccess), "rpc_pipe_name");
        yield return new ServiceDesc(typeof(UpdateHandler), typeof(UpdateAccess), "rpc_pipe_name");
    }
}
