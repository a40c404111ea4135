using System.Windows.Controls;

namespace MessageCenter.Views
{
    /// <summary>
    /// The message centre page (MessageCenter.ViewModels.StartupViewModel); everything it shows is bound in the XAML.
    /// </summary>
    public partial class MessageCenterView : UserControl
    {
        public MessageCenterView()
        {
            InitializeComponent();
        }
    }
}
