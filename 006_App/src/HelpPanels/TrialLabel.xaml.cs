/*
 * Code-behind for HelpPanel, whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace HelpPanels
{
    public sealed partial class HelpPanel : UserControl
    {
        public HelpPanel()
        {
            InitializeComponent();
        }
    }
}
