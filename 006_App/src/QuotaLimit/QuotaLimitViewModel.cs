/*
 * Backs the quota-limit dialog with a disconnect command and the same days-left notice as the
 * quota-spent dialog. The command calls a private handler that holds the client services. The
 * handler takes the dialog window as its parameter, closes it, then awaits a disconnect through
 * the connect manager.
 */
using App.Dialogs;
using App.Navigation.Context;
using Disconnect;
using Calmedor.Localization;
using System;
using System.Windows;
using System.Windows.Input;

namespace QuotaLimit
{
    internal class QuotaLimitViewModel : DialogBase, IDisconnectPrompt
    {
        private readonly ICommand commandDisconnect;

        public QuotaLimitViewModel(IClientServices clientServices, Func<System.Windows.Controls.ContentControl> contentFactory)
            : base(clientServices, contentFactory)
        {
            var handler = new DisconnectHandler { clientServices = clientServices };
            commandDisconnect = new App.Commands.RelayCommand(handler.DisconnectAsync);
        }

        public ICommand CommandDisconnect
        {
            get
            {
                return this.commandDisconnect;
            }
        }

        public string Notice
        {
            get
            {
                // Whole days left, truncated toward zero: an expiration 5.9 days ahead reads 5.
                return string.Format(ResourceNames.QuotaSpent_Notice.ToString(), (int)Context.AppSettings.Settings.ServerDetails.Plan.Expiration.Subtract(DateTime.Now).TotalDays);
            }
        }

        private sealed class DisconnectHandler
        {
            public IClientServices clientServices;

            /// <summary>
            /// A parameter that is not a Window throws InvalidCastException before any disconnect
            /// starts.
            /// </summary>
            internal async void DisconnectAsync(object o)
            {
                ((Window)o).Close();
                await clientServices.ConnectManager.DisconnectAsync(false);
            }
        }
    }
}
