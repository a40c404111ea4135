/*
 * Code-behind whose constructor just loads the XAML layout of this user control.
 */
using System.Windows.Controls;

namespace ViewsTwo
{
    public partial class PageViewTwo : UserControl
    {
        public PageViewTwo()
        {
            InitializeComponent();
        }
    }
}
