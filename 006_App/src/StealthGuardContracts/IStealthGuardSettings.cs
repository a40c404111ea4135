/*
 * Groups three settable stealth-guard switches with a read-only view model for limiting apps to
 * the VPN.
 */
using j7Akx35eJ29WbMQo7Hq;

namespace StealthGuardContracts
{
    public interface IStealthGuardSettings
    {
        bool DisableStealthGuard { get; set; }

        bool FirewallOn { get; set; }

        bool LimitAppsToVpn { get; set; }

        LimitAppsViewModel LimitAppsToVpnVM { get; }
    }
}
