/*
 * Wraps an ApplicationInfo for the split-tunnelling list and adds a selection flag that is set
 * through SetProperty.
 */
namespace SplitTunnelingViewModels
{
    internal class SplitTunnelingApplicationInfoViewModel : ViewModelBase, ISelectableViewModel, VpnApp.Theme.Contracts.SettingsPage.ISplitTunnelingApplicationInfoVM
    {
        private bool selected;


        public SplitTunnelingApplicationInfoViewModel(ApplicationInfo e) : base(e)
        {
        }


        public bool Selected
        {
            get { return selected; }
            // The name is passed as a literal, so it must change if the property is renamed.
            set { SetProperty(ref selected, value, "Selected"); }
        }
    }
}
