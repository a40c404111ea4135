using System.Collections.Generic;

namespace App.Rpc
{
  class RpcServiceRegistry : Calmedor.Common.Rpc.ServiceInterfacesManager
  {
    protected override IEnumerable<Calmedor.Common.Rpc.ServiceDesc> GetServices()
    {
      // Binds the advertising interface to its implementation under the name "ads-service".
      yield return new Calmedor.Common.Rpc.ServiceDesc(typeof(Ads.IAdvService), typeof(Ads.AdvService), "ads-service");
    }
  }
}
