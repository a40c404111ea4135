using System.Windows.Controls;

namespace Views.Main
{
  /// <summary>
  /// Interaction logic for MainView.xaml
  /// </summary>
  public partial class MainView : UserControl
  {
  }
}
