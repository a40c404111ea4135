/*
 * Code-behind for a user control whose GetItems lazily yields a single suggestion item, built from
 * the btnSetCredentials button alone.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Calmedor.Common.GUI;
using Calmedor.Localization;

namespace Views.Credentials {
    public partial class CredentialsView : UserControl, ISuggestionContainer {
        public CredentialsView() { InitializeComponent(); }
        public IEnumerable<SuggestionItem> GetItems() {
            yield return new SuggestionItem(btnSetCredentials);
        }
    }
}
