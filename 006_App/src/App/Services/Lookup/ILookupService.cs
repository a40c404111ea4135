/*
 * Resolves a VPN service host name to a read-only collection of strings.
 */
using System.Collections.Generic;

namespace App.Services.Lookup
{
    internal interface ILookupService
    {
        IReadOnlyCollection<string> Lookup(string vpnServiceHostName);
    }
}
