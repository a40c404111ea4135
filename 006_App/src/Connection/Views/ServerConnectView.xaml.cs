/*
 * Code-behind for the server connection user control; its constructor only loads the layout
 * defined in XAML.
 */
using System.Windows.Controls;

namespace Connection.Views
{
    /// <summary>
    ///     Interaction logic for ServerConnectView.xaml
    /// </summary>
    public partial class ServerConnectView : UserControl
    {
        #region Constructor

        public ServerConnectView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
