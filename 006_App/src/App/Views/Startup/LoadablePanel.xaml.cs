using System.Windows.Controls;

namespace App.Views.Startup
{
    /// <summary>
    /// Interaction logic for LoadablePanel.xaml
    /// </summary>
    public partial class LoadablePanel : UserControl
    {
        /// <summary>
        /// Markup declares no content, so this control renders empty unless a caller supplies
        /// content.
        /// </summary>
        public LoadablePanel()
        {
            InitializeComponent();
        }
    }
}
