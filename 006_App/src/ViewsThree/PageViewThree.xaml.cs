/*
 * Code-behind for a user control that only initializes its XAML content.
 */
using System.Windows.Controls;

namespace ViewsThree
{
    public partial class PageViewThree : UserControl
    {
        public PageViewThree()
        {
            InitializeComponent();
        }
    }
}
