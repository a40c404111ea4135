/*
 * A support user control whose only behaviour is loading its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;


namespace Presentation3
{
    public partial class SupportView  : System.Windows.Controls.UserControl 
    {
        public SupportView()
        {
            InitializeComponent();
        }

    }
}
