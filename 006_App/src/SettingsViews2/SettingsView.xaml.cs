using System.Windows.Controls;

namespace SettingsViews2
{
    /// <summary>
    /// Lógica de interacción para SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Only loads the settings layout; there is no logic here.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
