/*
 * Shows a prompt with two actions, connecting to the VPN or upgrading the plan, and exposes each
 * as an ICommand property. The constructor builds both commands from one nested ConnectActions
 * object that holds the navigation service. Each callback takes the dialog window as its command
 * parameter and casts it to Window, so the binding must pass a Window or the cast throws.
 */
using System.Windows;
using System.Windows.Input;
using App.Dialogs;
using App.Plans;
using App.Shell;

namespace App.Connection
{
    internal partial class VpnUpgradeDialog : DialogBase, IVpnUpgradePrompt
    {
        private readonly ICommand commandConnectToVpn;

        private readonly ICommand commandUpgradeYourPlan;

        public VpnUpgradeDialog(INavigationService mainForm, System.Func<System.Windows.Controls.ContentControl> contentFactory)
            : base(mainForm.Context, contentFactory)
        {
            // Both callbacks reach the main view model and the pricing pages only through this
            // stored navigation service.
            var actions = new ConnectActions { MainForm = mainForm };
            commandConnectToVpn = new App.Commands.RelayCommand(actions.ConnectToVpn);
            commandUpgradeYourPlan = new App.Commands.RelayCommand(actions.UpgradePlan);
        }

        public ICommand CommandConnectToVPN
        {
            get
            {
                return this.commandConnectToVpn;
            }
        }

        public ICommand CommandUpgradeYourPlan
        {
            get
            {
                return this.commandUpgradeYourPlan;
            }
        }

        private sealed class ConnectActions
        {
            public INavigationService MainForm;

            /// <summary>
            /// The window closes before the connect call is awaited, so the dialog is gone while
            /// the connection runs; the four boolean flags are passed unchanged on every call.
            /// </summary>
            internal async void ConnectToVpn(object window)
            {
                ((Window)window).Close();
                await this.MainForm.MainFormVM.ConnectInternalAsync(true, true, false, true);
            }

            /// <summary>
            /// Unlike ConnectToVpn, the pricing action runs while the dialog is still open, and the
            /// window closes afterwards.
            /// </summary>
            internal void UpgradePlan(object window)
            {
                this.MainForm.PricingPages.OnPrimaryAction();
                ((Window)window).Close();
            }
        }
    }
}
