using System.Windows.Controls;

namespace HelpViews
{
    /// <summary>
    /// Lógica de interacción para HelpView.xaml
    /// </summary>
    public partial class HelpView : UserControl
    {
        /// <summary>
        /// Only loads the help layout; there is no logic here.
        /// </summary>
        public HelpView()
        {
            InitializeComponent();
        }
    }
}
