using System.Windows.Controls;

namespace App.Checkout
{
    /// <summary>
    /// The content of an upsell dialog (Navigation.Pages.PremiumTrialPage opens it): the text and
    /// the buttons of its view model; each button gets the dialog window to close.
    /// </summary>
    public partial class CheckoutView : UserControl
    {
        public CheckoutView()
        {
            InitializeComponent();
        }
    }
}
