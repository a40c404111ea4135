/*
 * WPF code-behind; constructing it just loads the layout defined in its XAML.
 */
namespace Calmedor.GUI.Views.Settings.SmartSplit {
    using System.Windows.Controls;

    public partial class LicenseView : UserControl {
        public LicenseView() { InitializeComponent(); }
    }
}
