/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Views.Startup {
    public partial class ComponentView : UserControl {
        public ComponentView() { InitializeComponent(); }
    }
}
