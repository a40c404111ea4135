/*
 * Returns the MAC address reported by the injected log service's network object, which may be
 * null.
 */
using Calmedor.ComLib;

namespace HardwareIdentity;

internal class MacAddressProvider(App.Logging.ILogService e) : HardwareIdentity.IMacAddressProvider
{
    public string? GetMacAddress() => e.GetNetwork().GetMacAddress();
}
