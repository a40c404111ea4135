/*
 * WPF code-behind that only loads the control's XAML layout on construction.
 */
namespace Calmedor.GUI.Views.Settings.Updates {
    using System.Windows.Controls;

    public partial class ProxySettingsView : UserControl {
        public ProxySettingsView() { InitializeComponent(); }
    }
}
