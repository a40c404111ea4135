/*
 * Wraps an INetwork and forwards both of its operations through ServiceMethod.Run, so the wrapped
 * object is only reached from inside a delegate handed to Run. GetMacAddress uses a small capture
 * object because an Action returns nothing: the delegate writes the address into a field, which is
 * read after Run returns.
 */
using System;
using Calmedor.ComLib;

namespace MacAddress
{
    internal class MacAddressReader : z4qFWhBzJDMoLArIvg6.ikDLYGB7XInGpiNQTCC, Calmedor.ComLib.INetwork
    {
        private readonly Calmedor.ComLib.INetwork network;

        internal MacAddressReader(Calmedor.ComLib.INetwork network)
        {
            // Rejecting null here lets both delegates dereference network without further checks.
            if (network == null)
            {
                throw new ArgumentNullException(ResourceLoader.Resources.GetString(20392));
            }
            this.network = network;
        }

        public void FlushArpCache()
        {
            Calmedor.Common.Rpc.ServiceMethod.Run(new System.Action(FlushArpCacheOnService));
        }

        public string GetMacAddress()
        {
            // MacAddress starts as an empty string, so the caller gets empty rather than null if
            // Capture never assigns it.
            var capture = new MacAddressCapture { Owner = this, MacAddress = string.Empty };
            Calmedor.Common.Rpc.ServiceMethod.Run(new System.Action(capture.Capture));
            return capture.MacAddress;
        }

        private void FlushArpCacheOnService()
        {
            network.FlushArpCache();
        }

        private sealed class MacAddressCapture
        {
            public string MacAddress;
            public MacAddressReader Owner;

            internal void Capture()
            {
                MacAddress = Owner.network.GetMacAddress();
            }
        }
    }
}
