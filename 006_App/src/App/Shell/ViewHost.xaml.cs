using System.Windows.Controls;

namespace App.Shell
{
    /// <summary>
    /// Interaction logic for ViewHost.xaml
    /// </summary>
    public partial class ViewHost : UserControl
    {
        public ViewHost()
        {
            // Loads the markup; the host declares no content or handlers of its own.
            InitializeComponent();
        }
    }
}
