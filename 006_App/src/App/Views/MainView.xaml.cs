/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace App.Views
{
    public sealed partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
