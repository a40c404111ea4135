/*
 * WPF code-behind that only loads the control's XAML-defined layout when constructed.
 */
namespace Calmedor.GUI.Views.Settings.Security {
    using System.Windows.Controls;

    public partial class ConnectionView : UserControl {
        public ConnectionView() { InitializeComponent(); }
    }
}
