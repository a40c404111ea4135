/*
 * WPF code-behind for a control that offers its credentials button as its single suggestion item.
 */
namespace Calmedor.GUI.Views.Settings.General {
    using System.Collections.Generic;
    using System.Windows.Controls;
    using Calmedor.Common.GUI;

    public partial class CredentialsSuggestionControl : UserControl, ISuggestionContainer {
        public CredentialsSuggestionControl() { InitializeComponent(); }

        /// <summary>
        /// Lazy iterator that builds one new item on each enumeration, with a null second argument.
        /// </summary>
        public IEnumerable<SuggestionItem> GetItems() { yield return new SuggestionItem(btnSetCredentials, null); }
    }
}
