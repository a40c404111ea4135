/*
 * Hosts a frame in a dialog window; the close button ends the dialog with a true result, and frame
 * navigation failures are logged instead of thrown.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using Calmedor.Common.Logging;

namespace DialogWindows
{
    /// <summary>
    /// Interaction logic for NavigationDialog.xaml
    /// </summary>
    public partial class NavigationDialog : Window
    {
        private readonly ILogger logger = LoggerFactory.Get("General");

        public NavigationDialog()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // On a window shown with ShowDialog, this closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        private void loginFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Marks the failure handled so WPF does not rethrow it.
            e.Handled = true;
            this.logger.Warn(string.Format("GUI_Management_LoadPageFailed", e.Uri));
        }
    }
}
