using System.Collections.Generic;
using System.Windows.Controls;
using Calmedor.Common.GUI;

namespace Calmedor.Views.Settings.Lab
{
    /// <summary>
    /// The Lab tab's Fast Proxy view; the settings search finds its switch and its two buttons.
    /// </summary>
    public partial class FastProxyView : UserControl, ISuggestionContainer
    {
        public FastProxyView()
        {
            InitializeComponent();
        }

        public IEnumerable<SuggestionItem> GetItems()
        {
            yield return new SuggestionItem(chbUseFastProxy);
            yield return new SuggestionItem(btnLearnMore);
            yield return new SuggestionItem(btnFeedback);
        }
    }
}
