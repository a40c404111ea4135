/*
 * A user control that exposes the children collection of its element named Panel, so code can add
 * or remove items inside it.
 */
namespace PanelView
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ChildPanelView.xaml
    /// </summary>
    public partial class ChildPanelView : UserControl
    {
        public ChildPanelView()
        {
            this.InitializeComponent();
        }

        public UIElementCollection Children
        {
            get
            {
                return Panel.Children;
            }
        }
    }
}
