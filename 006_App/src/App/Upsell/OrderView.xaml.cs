using System.Windows.Controls;

namespace App.Orders
{
    /// <summary>
    /// The content of an upsell dialog (Navigation.Pages.PremiumTrialPage opens it): the text and
    /// the buttons of its view model; each button gets the dialog window to close.
    /// </summary>
    public partial class OrderView : UserControl
    {
        public OrderView()
        {
            InitializeComponent();
        }
    }
}
