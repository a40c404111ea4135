/*
 * A user control that turns a button click into its StatusChanged event, raised with itself as
 * sender and empty event data.
 */
namespace VpnRecovery
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for RecoveryWindow.xaml
    /// </summary>
    public partial class RecoveryWindow : UserControl
    {
        public RecoveryWindow()
        {
            this.InitializeComponent();
        }

        public event EventHandler StatusChanged;

        private void btn_Click(object sender, RoutedEventArgs e)
        {
            // Copying the delegate first keeps a handler removed between the check and the call
            // from causing a null invocation.
            var statusChanged = this.StatusChanged;

            if (statusChanged == null)
            {
                return;
            }

            statusChanged(this, System.EventArgs.Empty);
        }
    }
}
