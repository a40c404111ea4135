/*
 * A sealed user control that only loads its XAML layout and cannot be subclassed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Line = System.Windows.Shapes.Line;

namespace Presentation4
{
    public sealed partial class SplashView  : System.Windows.Controls.UserControl 
    {
        public SplashView()
        {
            InitializeComponent();
        }
    }
}
