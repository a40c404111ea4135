namespace SplitTunnelingSettings {
    using VpnApp.Theme.Contracts.SettingsPage;
    
    
    /// <summary>
    /// SplitTunnelingAppInfo
    /// </summary>
    internal class SplitTunnelingAppInfo : Common.GUI.ObservableClass, ISelectableItem, ISplitTunnelingApplicationInfoVM {
        
        private bool selected;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="SplitTunnelingAppInfo"/> class.
        /// </summary>
        public SplitTunnelingAppInfo(AppInfo e)
                : base(e) {
        }
        
        /// <summary>
        /// Selected
        /// </summary>
        public bool Selected {
            get {
                return this.selected;
            }
            set {
                // Goes through SetProperty so the base observable class handles the change;
                // assigning the field directly would bypass it and bound selection lists would not
                // see the update.
                this.SetProperty(ref this.selected, value);
            }
        }
    }
}
