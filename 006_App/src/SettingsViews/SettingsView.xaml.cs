/*
 * Exposes the settings screen's controls as suggestion items through ISuggestionContainer, one
 * item per checkbox, text box or button, each paired with a null second argument. Items come out
 * in the order the fields are listed.
 */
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
    /// As an iterator, this body runs anew on each enumeration, so callers should enumerate only
    /// after the constructor has filled the control fields.
    /// </summary>
    public IEnumerable<SuggestionItem> GetItems()
    {
      yield return new SuggestionItem(this.chbAutoStart, null);
      yield return new SuggestionItem(this.chbConnectAfterStart, null);
      yield return new SuggestionItem(this.chbStartMinimized, null);
      yield return new SuggestionItem(this.chbRememberLocation, null);
      yield return new SuggestionItem(this.chbUseFallback, null);
      yield return new SuggestionItem(this.chbUseColoredIcons, null);
      yield return new SuggestionItem(this.chbShowNotifications, null);
      yield return new SuggestionItem(this.chbShowRateNotifications, null);
      yield return new SuggestionItem(this.tbLanguage, null);
      yield return new SuggestionItem(this.btnResetSettings, null);
    }
  }
}
