/*
 * Drives the notice dialog. Its Notice text counts the whole days left until the account's expiry
 * date. A nested handler closes the dialog window passed as the command parameter and then either
 * refreshes the main form or opens the pricing page.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Calmedor.Localization;

namespace Quota.ViewModels
{
    /// <summary>
    /// Notice shown when the quota is spent.
    /// </summary>
    internal class QuotaNoticeViewModel : DialogContent, IQuotaNotice
    {
        readonly ICommand _commandConnectToVPN;
        readonly ICommand _commandUpgradeYourPlan;

        public ICommand CommandConnectToVPN
        {
            get { return _commandConnectToVPN; }
        }

        public ICommand CommandUpgradeYourPlan
        {
            get { return _commandUpgradeYourPlan; }
        }

        public string Notice
        {
            // The int cast truncates toward zero, so 2.9 days left shows 2, and after expiry the
            // count turns negative.
            get { return String.Format(ResourceNames.QuotaSpent_Notice, (int)Context.AppSettings.Settings.Account.Expiry.ExpiryDate.Subtract(DateTime.Now).TotalDays); }
        }

        sealed class UpgradeCommandHandler
        {
            /// <summary>
            /// Must be set before either handler runs, or they throw on null.
            /// </summary>
            public MainWindowViewModel mainWindowVm;

            /// <summary>
            /// The parameter must be a Window. It is closed before the refresh is awaited.
            /// </summary>
            public async void HandleUpgradeAsync(object o)
            {
                ((Window)o).Close();
                await mainWindowVm.MainFormVM.RefreshAsync(true, true, true, true);
            }

            public void OnUpgradeClicked(object o)
            {
                // The pricing URL is opened before the dialog closes.
                mainWindowVm.PricingPages.LoadPricingInfo();
                ((Window)o).Close();
            }
        }
    }
}
