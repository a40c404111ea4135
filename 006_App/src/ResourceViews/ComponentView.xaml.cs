using System.Windows.Controls;
using System.Windows.Markup;

namespace ResourceViews
{
    /// <summary>
    /// Logika interakcji dla klasy ComponentView.xaml
    /// </summary>
    public partial class ComponentView : UserControl, IComponentConnector
    {
        /// <summary>
        /// Empty view; InitializeComponent only loads its XAML.
        /// </summary>
        public ComponentView()
        {
            InitializeComponent();
        }
    }
}
