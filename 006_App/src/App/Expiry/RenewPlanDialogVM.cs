/*
 * Shows a renewal prompt with one command and a message built from a localized resource. The
 * command's callback casts its parameter to Window, closes it, and then asks the navigation
 * service to show plan selection. Message rebuilds its text on every read, so it always reflects
 * the current expiration date.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Calmedor.ViewModels;
using App.Dialogs;
using App.Renewal;
using App.Shell;

namespace App.Expiry
{
    internal partial class RenewPlanDialog : DialogBase, IRenewPrompt
    {
        private readonly ICommand commandRenew;

        /// <summary>Renew closes the dialog and opens plan selection.</summary>
        public RenewPlanDialog(INavigationService pageHost, Func<System.Windows.Controls.ContentControl> contentFactory)
            : base(pageHost.Context, contentFactory)
        {
            // The nested object keeps the navigation service, so the command can open the next
            // page after the dialog closes.
            var actions = new PlanSelectionActions { PageHost = pageHost };
            commandRenew = new App.Commands.RelayCommand(actions.ShowPlanSelection);
        }

        public ICommand CommandRenew
        {
            get
            {
                return this.commandRenew;
            }
        }

        public string Message
        {
            get
            {
                // The resource is read as an object and converted with ToString before the
                // placeholder is substituted.
                object duesTodayAt = Calmedor.Localization.ResourceNames.Upgrade_ExpiredMessage;
                // Only the literal "{0}" is replaced, not a full string.Format, so other braces in
                // the text stay as they are; the date uses the current culture's short date
                // format.
                return duesTodayAt.ToString().Replace("{0}", this.Context.AppSettings.Settings.ServerDetails.Plan.Expiration.ToShortDateString());
            }
        }

        private sealed class PlanSelectionActions
        {
            public INavigationService PageHost;

            /// <summary>
            /// The dialog closes before ShowPage runs, and the page is opened with a null second
            /// argument.
            /// </summary>
            internal void ShowPlanSelection(object window)
            {
                ((Window)window).Close();
                this.PageHost.ShowPage(CalmeDorPages.PlanSelection, null);
            }
        }
    }
}
