using System.Windows.Controls;
using System.Windows.Markup;

namespace UserInterface
{
    /// <summary>
    /// User control hosting a stack panel whose children are exposed directly.
    /// </summary>
    public partial class PanelControl : UserControl, IComponentConnector
    {
        public PanelControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Child elements of the inner panel.
        /// </summary>
        public UIElementCollection Children
        {
            get
            {
                // Returns the live collection, so adding or removing items here changes the inner
                // StackPanel directly.
                return Panel.Children;
            }
        }
    }
}
