using System.Windows.Controls;

namespace App.Views.Status
{
    /// <summary>
    /// The content of the new-network dialog (WifiConnectUi.WifiConnectDialog): the network, the
    /// remember choice and the two answers; each button gets the dialog window to close.
    /// </summary>
    public partial class StatusView : UserControl
    {
        public StatusView()
        {
            InitializeComponent();
        }
    }
}
