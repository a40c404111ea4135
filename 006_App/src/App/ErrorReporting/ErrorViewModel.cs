/*
 * Supplies a warning dialog's title, its description text and a contact-support command, plus a
 * nested handler that logs the last stored error message and then closes the dialog with a false
 * result.
 */
namespace App.ErrorReporting
{
    using System.Windows;
    using System.Windows.Input;
    using hQZKIxrkhJVPFeWPl4v;
    using Calmedor.Localization;
    using Il8FSAfT6wPTaYUVGQx;
    using KVCpVpfIKElJ7YgrHZe;

    internal class ErrorViewModel : TitledViewModel
    {
        public override string Title
        {
            get
            {
                return this.title;
            }
        }

        public ICommand CommandContactSupport
        {
            get
            {
                return this.commandContactSupport;
            }
        }

        public string ErrorDescription
        {
            get
            {
                return ResourceNames.HideFirewallError_Description.ToString();
            }
        }

        /// <summary>
        /// Set once at construction from the shared warning resource; the property never changes
        /// it.
        /// </summary>
        private readonly string title = Calmedor.Localization.ResourceNames.Common_Warning;

        private readonly ICommand commandContactSupport;

        private sealed class CloseDialogHandler
        {
            public HostContext Context;

            /// <summary>
            /// Logging runs before closing so the message is recorded first; the argument must be a
            /// Window, or the cast throws InvalidCastException.
            /// </summary>
            internal void CloseWithError(object window)
            {
                this.Context.GetLogger().Log(MessageLevel.Error, this.Context.AppSettings.Settings.Errors.LastErrorMessage);
                ((Window)window).DialogResult = false;
            }
        }
    }
}
