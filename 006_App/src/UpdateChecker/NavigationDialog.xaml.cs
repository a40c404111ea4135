/*
 * Shows navigated content in a dialog whose close button sets DialogResult to true, which closes
 * it. Failed frame navigations are logged as warnings with the failing URI and marked handled, so
 * they do not surface as unhandled exceptions.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using Calmedor.Common.Logging;
using Localization;

namespace UpdateChecker
{
    /// <summary>
    ///     Interaction logic for NavigationDialog.xaml
    /// </summary>
    public partial class NavigationDialog
    {
        private readonly ILogger _logger;

        public NavigationDialog()
        {
            _logger = LoggerFactory.Get(Localization.Resources.DC9iFQvBRx);
            InitializeComponent();
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }


        private void OnFrameNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            _logger.Warn(string.Format(Localization.Resources.PDoJYpK3BS, e.Uri));
            e.Handled = true;
        }
    }
}
