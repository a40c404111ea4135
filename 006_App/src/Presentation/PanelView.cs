/*
 * A user control that lets callers add elements straight into its inner panel.
 */
using System.Windows;
using System.Windows.Controls;
using ComLib;
using System.Windows.Shapes;
using Line = System.Windows.Shapes.Line;

namespace Presentation
{
    public partial class PanelView  : System.Windows.Controls.UserControl
    {
        public PanelView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Casts the Panel member to a WPF Panel, so an element of another type throws
        /// InvalidCastException.
        /// </summary>
        public System.Windows.Controls.UIElementCollection Children => ((System.Windows.Controls.Panel)Panel).Children;
    }
}
