/*
 * Code-behind for a user control that only loads its markup, adding no behaviour.
 */
namespace Startup
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class LoaderView : System.Windows.Controls.UserControl
    {
        public LoaderView()
        {
            this.InitializeComponent();
        }
    }
}
