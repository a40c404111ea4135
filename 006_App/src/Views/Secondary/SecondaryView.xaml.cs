using System.Windows.Controls;

namespace Views.Secondary
{
  /// <summary>
  /// Interaction logic for SecondaryView.xaml
  /// </summary>
  public partial class SecondaryView : UserControl
  {
    /// <summary>
    /// Loads the controls declared in SecondaryView.xaml; they do not exist before this call.
    /// </summary>
    public SecondaryView()
    {
      InitializeComponent();
    }
  }
}
