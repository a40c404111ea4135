/*
 * Code-behind for a user control whose constructor only loads its XAML content.
 */
using System.Windows.Controls;

namespace ViewsFour
{
    public partial class PageViewFour : UserControl
    {
        public PageViewFour()
        {
            InitializeComponent();
        }
    }
}
