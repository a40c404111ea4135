/*
 * Code-behind for SettingsPanel, whose constructor only loads the XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Calmedor.Configuration;

namespace SettingsPanels
{
    public partial class SettingsPanel : UserControl
    {
        public SettingsPanel()
        {
            InitializeComponent();
        }
    }
}
