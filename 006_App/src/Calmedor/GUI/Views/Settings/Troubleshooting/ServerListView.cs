/*
 * WPF code-behind whose constructor only loads the control's XAML-defined layout.
 */
namespace Calmedor.GUI.Views.Settings.Troubleshooting {
    using System.Windows.Controls;

    public partial class ServerListView : UserControl {
        public ServerListView() { InitializeComponent(); }
    }
}
