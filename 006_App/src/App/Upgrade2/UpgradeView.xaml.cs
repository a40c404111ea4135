using System.Windows.Controls;

namespace App.Upgrade2
{
    /// <summary>
    /// The trial-expired page (UpgradeViewModel): the checkout, "upgrade now", which checks the
    /// plan again, and back.
    /// </summary>
    public partial class UpgradeView : UserControl
    {
        public UpgradeView()
        {
            InitializeComponent();
        }
    }
}
