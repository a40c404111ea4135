using System.Windows.Controls;

namespace AboutViews
{
    /// <summary>
    /// Lógica de interacción para AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        /// <summary>
        /// Only loads the about layout; there is no logic here.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
