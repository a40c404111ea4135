/*
 * Builds autocomplete suggestions from the page tabs and, when one is chosen, jumps to it and
 * highlights it. On load, the panel walks its root and nested tab controls, wraps each tab whose
 * content is an `IAppPage` in a `TabSuggestion`, and gives the list to `AutoCompleteTextBox`.
 * Assigning `SelectedSuggestion` first undoes the previous highlight. It then selects the
 * suggestion's outer tab and, if one is given, its inner tab. Finally it paints the suggestion's
 * element yellow and keeps a delegate that can restore the element's old background.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using b0FoJCQY5ijhhKNuqq;
using gIraaN05Ic4cWA2o8c;
using oXdcDbT5UR6Ui5NMv0;
using QmsUdPRbFqgqLvwcJO;

namespace SuggestionTabs
{
    public partial class SuggestionPanel : UserControl
    {
        private AppItem _selectedSuggestion;

        /// <summary>
        /// Undo delegate for the latest highlight. It is invoked before every change of selection,
        /// so a new highlight is preceded by restoring the last one.
        /// </summary>
        private Action _restoreHighlight;

        public SuggestionPanel()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public AppItem SelectedSuggestion
        {
            get
            {
                return _selectedSuggestion;
            }
            set
            {
                if (value == _selectedSuggestion)
                    return;

                // This runs before the null check, so clearing the selection also removes the
                // highlight.
                _restoreHighlight?.Invoke();

                _selectedSuggestion = value;

                if (value == null)
                    return;

                var suggestion = (TabSuggestion)value.fDA8Zvw08l();

                rootTabControl.SelectedItem = suggestion.SZb8suleL7();

                // A non-null value here assumes that the selected root tab's content is a
                // `TabControl`; the cast throws otherwise.
                if (suggestion.Stc8oA6QdU() != null)
                    ((TabControl)((ContentControl)rootTabControl.SelectedItem).Content).SelectedItem = suggestion.Stc8oA6QdU();

                var item = (FrameworkElement)value.hPJ8rYsVCJ();

                // If no element is returned, the tabs have still been switched, but nothing is
                // highlighted.
                if (item == null)
                    return;

                HighlightState highlight;
                highlight = new HighlightState();

                highlight.HighlightedControl = item as Control;

                // `Control` is tried first because `TextBlock` does not derive from `Control`. Any
                // other element type gets navigation but no highlight.
                if (highlight.HighlightedControl != null)
                {
                    // The old brush is saved before being overwritten so that the restore delegate
                    // can put it back.
                    highlight.controlBrush = highlight.HighlightedControl.Background;
                    _restoreHighlight = highlight.RestoreControlBrush;
                    highlight.HighlightedControl.Background = Brushes.Yellow;
                    return;
                }

                highlight.HighlightedText = item as TextBlock;

                if (highlight.HighlightedText == null)
                    return;

                highlight.textBrush = highlight.HighlightedText.Background;
                _restoreHighlight = highlight.RestoreTextBrush;
                highlight.HighlightedText.Background = Brushes.Yellow;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs eventArgs)
        {
            List<TabSuggestion> suggestions;
            suggestions = new List<TabSuggestion>();

            // Only two levels are searched. A top-level page gives a suggestion with a null inner
            // tab, a nested `TabControl` gives one suggestion per page tab, and any other content
            // is skipped.
            foreach (TabItem containerTabItem in rootTabControl.Items)
            {
                IAppPage page;
                page = containerTabItem.Content as IAppPage;

                if (page != null)
                {
                    suggestions.Add(new TabSuggestion(null, containerTabItem, page));
                    continue;
                }

                TabControl containerTabControl = containerTabItem.Content as TabControl;

                if (containerTabControl == null)
                    continue;

                foreach (TabItem item in containerTabControl.Items)
                {
                    IAppPage tabControlSection;
                    tabControlSection = item.Content as IAppPage;

                    if (tabControlSection != null)
                        suggestions.Add(new TabSuggestion(item, containerTabItem, tabControlSection));
                }
            }

            // The provider gets the list built on this load, so tabs added afterwards are not
            // offered.
            AutoCompleteTextBox.Provider = new SuggestionProviderBinding(suggestions);

            ConnectionLog.StartTailing();
        }

        private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
        {
            ConnectionLog.SubscribeToLog();
        }

        /// <summary>
        /// Holds one highlighted element and its previous brush, and only one of the two field
        /// pairs is set. Its restore methods are kept as delegates, so an instance stays alive
        /// while `_restoreHighlight` points to it.
        /// </summary>
        private sealed class HighlightState
        {
            public Control HighlightedControl;

            public Brush controlBrush;

            public TextBlock HighlightedText;

            public Brush textBrush;

            internal void RestoreControlBrush()
            {
                HighlightedControl.Background = controlBrush;
            }

            internal void RestoreTextBrush()
            {
                HighlightedText.Background = textBrush;
            }
        }
    }
}
