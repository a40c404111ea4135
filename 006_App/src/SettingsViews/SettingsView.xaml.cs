using Calmedor.Common.GUI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SettingsViews
{
  public partial class SettingsView : UserControl, ISuggestionContainer
  {
    public SettingsView() => this.InitializeComponent();

    /// <summary>
    /// Iterator: items are built lazily on each enumeration, in the order they appear on the page.
    /// </summary>
    public IEnumerable<SuggestionItem> GetItems()
    {
      // Every entry passes null as the second argument.
      yield return new SuggestionItem((ContentControl) this.chbAutoStart, (string) null);
      yield return new SuggestionItem((ContentControl) this.chbConnectAfterStart, (string) null);
      yield return new SuggestionItem((ContentControl) this.chbStartMinimized, (string) null);
      yield return new SuggestionItem((ContentControl) this.chbRememberLocation, (string) null);
      yield return new SuggestionItem((ContentControl) this.chbUseFallback, (string) null);
      yield return new SuggestionItem((ContentControl) this.chbUseColoredIcons, (string) null);
      yield return new SuggestionItem((ContentControl) this.chbShowNotifications, (string) null);
      yield return new SuggestionItem((ContentControl) this.chbShowRateNotifications, (string) null);
      // tbLanguage is a TextBlock, not a ContentControl, so this uses a different SuggestionItem
      // constructor than the others.
      yield return new SuggestionItem((TextBlock) this.tbLanguage, (string) null);
      yield return new SuggestionItem((ContentControl) this.btnResetSettings, (string) null);
    }
  }
}
