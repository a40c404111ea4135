using System.Collections.Generic;

namespace App.Rpc
{
  class RpcServiceRegistry : Calmedor.Common.Rpc.ServiceInterfacesManager
  {
    /// <summary>
    /// Hosts the GUI's services under the pipe the browser's messaging host (004) opens.
    /// </summary>
    public RpcServiceRegistry() : base(Configuration.GlobalConfig.Get("MessagingHost"))
    {
    }

    protected override IEnumerable<Calmedor.Common.Rpc.ServiceDesc> GetServices()
    {
      // The messaging host's contract and its implementation (ServiceDesc takes the class first),
      // at the name the messaging host connects to.
      yield return new Calmedor.Common.Rpc.ServiceDesc(typeof(MessagingHostService.MessagingHostService2), typeof(Calmedor.MessagingHost.Contracts.IMessagingHostService), "MessagingHostBusId");
    }
  }
}
