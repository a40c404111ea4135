using System.Windows.Controls;

namespace App.Startup
{
    /// <summary>
    /// Interaction logic for StartupView.xaml
    /// </summary>
    public partial class StartupView : UserControl
    {
        public StartupView()
        {
            // Loads the markup; the view declares no content or handlers of its own.
            InitializeComponent();
        }
    }
}
