/*
 * A user control with no logic beyond loading its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;


namespace Presentation2
{
    public partial class IconView  : System.Windows.Controls.UserControl
    {
        public IconView()
        {
            InitializeComponent();
        }
    }
}
