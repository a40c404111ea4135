/*
 * Code-behind whose constructor only loads this user control's XAML-defined content.
 */
using System.Windows.Controls;

namespace ViewsOne
{
    public partial class PageViewOne : UserControl
    {
        public PageViewOne()
        {
            InitializeComponent();
        }
    }
}
