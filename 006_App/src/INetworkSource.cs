/*
 * Supplies a primary and a secondary network as NetworkInfo values.
 */
using Calmedor.Core.Backend.Api;

interface INetworkSource
{
    NetworkInfo GetPrimaryNetwork();
    NetworkInfo GetSecondaryNetwork();
}
