/*
 * Backs the quota-spent dialog with two commands and a notice showing the days left on the plan.
 * Each command wraps a method of a private handler that holds the navigation service. Each expects
 * the dialog window as its parameter and closes it. One then awaits a connect on the main form
 * view model; the other first runs the pricing pages' primary action.
 */
using App.Dialogs;
using App.Notices;
using App.Shell;
using Calmedor.Localization;
using System;
using System.Windows;
using System.Windows.Input;

namespace PricingPrompt
{
    internal class QuotaExceededViewModel : DialogBase, IPlanNoticeVM
    {
        private readonly ICommand commandConnectToVpn;

        private readonly ICommand commandUpgradeYourPlan;

        public QuotaExceededViewModel(INavigationService pricingContext, Func<System.Windows.Controls.ContentControl> contentFactory)
            : base(pricingContext.Context, contentFactory)
        {
            var handler = new PricingPromptHandler { pricingContext = pricingContext };
            commandConnectToVpn = new App.Commands.RelayCommand(handler.ShowPricingAsync);
            commandUpgradeYourPlan = new App.Commands.RelayCommand(handler.OnPricingClosed);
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

        public string Notice
        {
            get
            {
                // The int cast truncates toward zero, so an expiration 2.7 days ahead shows 2, and
                // one 0.5 days past shows 0.
                return string.Format(ResourceNames.QuotaSpent_Notice.ToString(), (int)Context.AppSettings.Settings.ServerDetails.Plan.Expiration.Subtract(DateTime.Now).TotalDays);
            }
        }

        private sealed class PricingPromptHandler
        {
            public INavigationService pricingContext;

            /// <summary>
            /// Closes the window before awaiting the connect; because the method is async void, the
            /// command cannot await it.
            /// </summary>
            internal async void ShowPricingAsync(object o)
            {
                ((Window)o).Close();
                await pricingContext.MainFormVM.ConnectInternalAsync(true, true, true, true);
            }

            internal void OnPricingClosed(object o)
            {
                pricingContext.PricingPages.OnPrimaryAction();
                ((Window)o).Close();
            }
        }
    }
}
