using System.Windows.Controls;

namespace StartupViews2
{
    /// <summary>
    /// Lógica de interacción para StartupView.xaml
    /// </summary>
    public partial class StartupView : UserControl
    {
        /// <summary>
        /// Only loads the startup layout; there is no logic here.
        /// </summary>
        public StartupView()
        {
            InitializeComponent();
        }
    }
}
