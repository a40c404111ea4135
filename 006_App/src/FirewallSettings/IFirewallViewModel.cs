/*
 * Extends the split-tunneling view model with change notification, raw excluded-IP-range text,
 * list-visibility flags and three mode selections.
 */
using System.ComponentModel;

namespace FirewallSettings {
    
    
    public interface IFirewallViewModel : SplitTunnelingContracts.ISplitTunnelingViewModel, INotifyPropertyChanged {
        string ExcludeIPRangesRaw { get; set; }
        
        bool IsAppsVisible { get; }
        
        bool IsEmptyBlacklistedVisible { get; }
        
        bool IsEmptyWhitelistedVisible { get; }
        
        /// <summary>
        /// The three mode flags are separate settable properties, and the interface alone does not
        /// force exactly one of them to be true.
        /// </summary>
        bool IsModeNoneChecked { get; set; }
        
        bool IsModeWhitelistedChecked { get; set; }
        
        bool IsModeBlacklistedChecked { get; set; }
    }
}
