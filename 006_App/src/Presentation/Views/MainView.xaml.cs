/*
 * Code-behind for the main view; its constructor only loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Presentation.Views {
    public partial class MainView : UserControl {
        public MainView() {
            InitializeComponent();
        }
    }
}
