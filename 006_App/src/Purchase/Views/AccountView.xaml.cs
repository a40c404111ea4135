using System.Windows.Controls;

namespace Purchase.Views
{
    /// <summary>
    /// The plan-selection page (AccountViewModel): the free data of a free account and its
    /// activation, buy now, the terms of service and privacy policy links, and back. The links
    /// are the ones Legal.TermsView would set into its text, whose markup loads from a hidden path.
    /// </summary>
    public partial class AccountView : UserControl
    {
        public AccountView()
        {
            InitializeComponent();
        }
    }
}
