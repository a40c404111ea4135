/*
 * Groups settable firewall on/off switches with a read-only view model for choosing which apps are
 * limited to the VPN.
 */
namespace FirewallPolicy {
    
    
    public interface IFirewallPolicy {
        bool DisableStealthGuard { get; set; }
        
        bool FirewallOn { get; set; }
        
        bool LimitAppsToVpn { get; set; }
        
        global::AppSelectionViewModel LimitAppsToVpnVM { get; }
    }
}
