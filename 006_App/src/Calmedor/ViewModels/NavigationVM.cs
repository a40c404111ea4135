using System.Windows.Input;
using App.Commands;
using App.Installer;
using App.Navigation;
using App.Shell;

namespace Calmedor.ViewModels
{
    /// <summary>
    /// The side menu of the main page and the settings page: each command opens its page through
    /// the main window's navigation; the IP check opens its web page, upgrade the checkout.
    /// </summary>
    internal class NavigationVM : INavigationCommands
    {
        public NavigationVM(INavigationService navigation)
        {
            CommandLocations = new RelayCommand(o => navigation.ShowPage(CalmeDorPages.Locations, o));
            CommandSettings = new RelayCommand(o => navigation.ShowPage(CalmeDorPages.Settings, o));
            CommandMain = new RelayCommand(o => navigation.ShowMainPage(false, false));
            CommandMessageCenter = new RelayCommand(o => navigation.ShowPage(CalmeDorPages.MessageCenter, o));
            CommandIPCheck = new RelayCommand(o => navigation.Context.GetInstallerLauncher().Install(InstallOptions.IPCheck));
            CommandUpgrade = new RelayCommand(o => navigation.PricingPages.OnPrimaryAction());
        }

        public ICommand CommandLocations { get; }

        public ICommand CommandSettings { get; }

        public ICommand CommandMain { get; }

        public ICommand CommandMessageCenter { get; }

        public ICommand CommandIPCheck { get; }

        public ICommand CommandUpgrade { get; }
    }
}
