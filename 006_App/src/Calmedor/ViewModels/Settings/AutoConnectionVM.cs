using System.Collections;
using System.Windows.Input;
using App.AutoConnect;
using App.Commands;
using App.Localization;
using AutoConnectSettings;
using Calmedor.Configuration;
using EnumBinding;
using WifiNetworks;

namespace Calmedor.ViewModels.Settings
{
    /// <summary>
    /// The auto-connect tab: on or off, the actions a joined network can get, and deleting a known
    /// network (the command's parameter).
    /// </summary>
    internal class AutoConnectionVM : ObservableViewModel, IAutoConnectionVM
    {
        private readonly AutoConnectOptions options;

        public AutoConnectionVM(AutoConnectOptions options)
        {
            this.options = options;
            CommandDelete = new RelayCommand(o => options.SavedWiFiNetworks.Remove(o as WifiNetwork));
        }

        public bool IsActive
        {
            get => options.IsActive;
            set
            {
                options.IsActive = value;
                RaisePropertyChanged();
            }
        }

        public ICommand CommandDelete { get; }

        public IEnumerable AvailableAutoConnectDefaultActions => new EnumValuesExtension(typeof(AutoConnectDefaultAction)).ProvideValue();
    }
}
