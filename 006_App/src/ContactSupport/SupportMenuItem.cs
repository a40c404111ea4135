/*
 * Defines a support menu item with a fixed title and a support command, plus a helper that logs a
 * value taken from the app configuration and then closes a dialog as cancelled.
 */
using System.Windows;
using System.Windows.Input;
using Calmedor.Localization;
using Calmedor.Model;

namespace ContactSupport
{
    /// <summary>
    /// Menu item for contacting support
    /// </summary>
    internal class SupportMenuItem : MenuItemBase
    {
        /// <summary>
        /// The title comes from the Common_Warning resource name and cannot change after
        /// construction.
        /// </summary>
        private readonly string _title = ResourceNames.Common_Warning;
        /// <summary>
        /// Get control title
        /// </summary>
        public override string Title => _title;

        private readonly ICommand _contactSupportCommand;
        /// <summary>
        /// Support contact command
        /// </summary>
        public ICommand CommandContactSupport => _contactSupportCommand;

        private sealed class DialogCloser
        {
            /// <summary>
            /// Must be set before CloseDialog runs, because CloseDialog reads it without a null
            /// check.
            /// </summary>
            public IAppConfig Config;

            /// <summary>
            /// The argument must be a WPF Window, otherwise the cast throws.
            /// </summary>
            internal void CloseDialog(object window)
            {
                // Logging comes first, so a failed cast leaves the dialog open; setting
                // DialogResult to false closes a modal window as cancelled.
                WebPages.LogWithValue(((ContactMessage)Config.BMyEzwnGgn()).dnJt1aZCeA);
                ((Window)window).DialogResult = false;
            }
        }
    }
}
