/*
 * Wraps an application's info context as a settings item whose Selected flag raises change
 * notification through SetProperty.
 */
using VpnApp.Theme.Contracts.SettingsPage;

namespace SplitTunnelingSettings
{
    internal class SplitTunnelingApplicationInfoViewModel : SettingsItemBase, ISelectable, ISplitTunnelingApplicationInfoVM
    {
        public SplitTunnelingApplicationInfoViewModel(ApplicationInfoContext context) : base(context)
        {
        }

        private bool _Selected;
        public bool Selected
        {
            get { return _Selected; }
            set { SetProperty(ref _Selected, value); }
        }
    }
}
