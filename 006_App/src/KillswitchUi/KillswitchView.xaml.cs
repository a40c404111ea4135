/*
 * Code-behind for a WPF user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace KillswitchUi
{
    public partial class KillswitchView : UserControl
    {
        public KillswitchView()
        {
            InitializeComponent();
        }
    }
}
