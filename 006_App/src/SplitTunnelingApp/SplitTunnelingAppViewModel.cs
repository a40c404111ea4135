/*
 * Concrete split tunneling app item that adds a bindable Selected flag with change notification,
 * unlike the base class's IsSelected auto-property, which raises none.
 */
using SplitTunneling;

namespace SplitTunnelingApp
{
    class SplitTunnelingAppViewModel : SplitTunnelingAppInfoBase, SplitTunnelingItems.ISelectableApp, VpnApp.Theme.Contracts.SettingsPage.ISplitTunnelingApplicationInfoVM
    {
        private bool _selected;

        public SplitTunnelingAppViewModel(Projects.WorkspaceItem exception)
            : base(exception)
        {
        }

        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                SetProperty(ref _selected, value, nameof(Selected));
            }
        }
    }
}
