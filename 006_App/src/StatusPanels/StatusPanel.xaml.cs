/*
 * Code-behind for StatusPanel, whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace StatusPanels
{
    public partial class StatusPanel : UserControl
    {
        public StatusPanel()
        {
            InitializeComponent();
        }
    }
}
