using System.Windows.Controls;

namespace Views.Main
{
  /// <summary>
  /// Interaction logic for MainView.xaml: the firewall error dialog's content (FirewallErrorViewModel),
  /// its description and the repair button, which gets the dialog window to close.
  /// </summary>
  public partial class MainView : UserControl
  {
    public MainView()
    {
      InitializeComponent();
    }
  }
}
