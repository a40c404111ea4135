/*
 * Returns the current and the previous backend network information records.
 */
using Calmedor.Core.Backend.Api;

namespace App.Network
{
    internal interface INetworkInfoProvider
    {
        NetworkInfo GetCurrentNetwork();

        NetworkInfo GetPreviousNetwork();
    }
}
