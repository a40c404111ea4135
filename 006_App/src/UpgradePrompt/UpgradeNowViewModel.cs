/*
 * Backs the upgrade-now dialog with one command. The command runs a private handler that holds the
 * navigation service. The handler invokes the pricing pages' primary action and then closes the
 * window passed as the command parameter.
 */
using App.Dialogs;
using App.Shell;
using App.Upgrade;
using System.Windows;
using System.Windows.Input;

namespace UpgradePrompt
{
    internal class UpgradeNowViewModel : DialogBase, IUpgradePrompt
    {
        private readonly ICommand commandUpgradeNow;

        public UpgradeNowViewModel(INavigationService pricingContext, System.Func<System.Windows.Controls.ContentControl> contentFactory)
            : base(pricingContext.Context, contentFactory)
        {
            var handler = new UpgradeNowHandler { pricingContext = pricingContext };
            commandUpgradeNow = new App.Commands.RelayCommand(handler.OnUpgradeNow);
        }

        public ICommand CommandUpgradeNow
        {
            get
            {
                return this.commandUpgradeNow;
            }
        }

        private sealed class UpgradeNowHandler
        {
            public INavigationService pricingContext;

            /// <summary>
            /// The primary action runs first, so it still happens if the parameter is not a Window
            /// and the cast then throws.
            /// </summary>
            internal void OnUpgradeNow(object o)
            {
                pricingContext.PricingPages.OnPrimaryAction();
                ((Window)o).Close();
            }
        }
    }
}
