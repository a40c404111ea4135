/*
 * Collects the suggestion containers placed on a tab view and shows a chosen suggestion by
 * switching to its tab and highlighting its element. Once loaded, each container found on an outer
 * tab, on an inner tab of a nested TabControl, or as a direct child of a Grid is wrapped with its
 * tabs and given to the autocomplete text box's provider. Setting SelectedSuggestion first runs
 * the stored restore action, then paints the new element yellow and stores a closure that puts the
 * old brush back.
 */
using Calmedor.Common.GUI;
using Calmedor.Common.GUI.Controls.Quicoly;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AutoCompleteViews
{
	public partial class SuggestionPanel : UserControl
	{
		private SuggestionItem selectedSuggestion;
		private Action restoreHighlight;

		public SuggestionPanel()
		{
			InitializeComponent();
			// In the designer no Loaded handler is attached, so no provider is built.
			if (DesignModeDetector.IsDesignMode)
			{
				return;
			}
			Loaded += delegate
			{
				var suggestions = new List<SuggestionContainerHolder>();
				foreach (var outerTab in rootTabControl.Items)
				{
					var item = (TabItem)outerTab;
					var suggestionContainer = item.Content as ISuggestionContainer;

					// Inner tabs whose content is not a suggestion container are skipped.
					void addSubTab(TabControl tabControl)
					{
						foreach (TabItem innerTab in tabControl.Items)
						{
							var innerContainer = innerTab.Content as ISuggestionContainer;
							if (innerContainer != null)
							{
								suggestions.Add(new SuggestionContainerHolder(innerTab, item, innerContainer, tabControl));
							}
						}
					}

					if (suggestionContainer != null)
					{
						// A null inner tab and TabControl mark a container sitting directly on the
						// outer tab.
						var suggestion = new SuggestionContainerHolder(null, item, suggestionContainer, null);
						suggestions.Add(suggestion);
					}
					else if (item.Content is TabControl subTabs)
					{
						addSubTab(subTabs);
					}
					else if (item.Content is Grid grid)
					{
						// Only direct Grid children are checked; containers nested deeper are not
						// found.
						foreach (var child in grid.Children)
						{
							if (child is ISuggestionContainer childContainer)
							{
								suggestions.Add(new SuggestionContainerHolder(null, item, childContainer, null));
							}
							else if (child is TabControl childTabs)
							{
								addSubTab(childTabs);
							}
						}
					}
				}

				AutoCompleteTextBox.Provider = new SuggestionProvider(suggestions);
			};
		}

		public SuggestionItem SelectedSuggestion
		{
			get
			{
				return selectedSuggestion;
			}
			set
			{
				if (value == SelectedSuggestion)
				{
					return;
				}

				// The previous element's brush is restored before the new selection is stored, so
				// the next highlight starts from its original look.
				restoreHighlight?.Invoke();
				selectedSuggestion = value;
				if (value == null)
				{
					return;
				}

				// Tab
				var containerHolder = (SuggestionContainerHolder)value.ContainerHolder;
				rootTabControl.SelectedItem = containerHolder.OuterTab;
				// A non-null inner tab is selected through the TabControl that owns it, whether that
				// control is the outer tab's content or sits inside a Grid on the outer tab.
				if (containerHolder.InnerTab != null)
					((TabControl)ItemsControl.ItemsControlFromItemContainer((DependencyObject)containerHolder.InnerTab)).SelectedItem = containerHolder.InnerTab;

				// With no element, only the tab switches and nothing is highlighted.
				if (value.Element == null)
				{
					return;
				}
				var element = (FrameworkElement)value.Element;

				// Clicked button
				var suggestionButton = element as Button;
				// Button is a Control, so this check must come before the Control check or buttons
				// would get a yellow background instead of a yellow foreground.
				if (suggestionButton != null)
				{
					// The original brush is captured before painting, so the restore closure can
					// undo the highlight.
					var suggestionButtonForeground = suggestionButton.Foreground;
					restoreHighlight = () => { suggestionButton.Foreground = suggestionButtonForeground; };
					suggestionButton.Foreground = Brushes.Yellow;
					return;
				}

				// Clicked border
				var suggestionControl = element as Control;
				if (suggestionControl != null)
				{
					var suggestionControlBackgroud = suggestionControl.Background;
					restoreHighlight = () => { suggestionControl.Background = suggestionControlBackgroud; };
					suggestionControl.Background = Brushes.Yellow;
					return;
				}

				// Clicked textblock
				var suggestionTextBlock = element as TextBlock;
				if (suggestionTextBlock != null)
				{
					var suggestionTextBlockBackgroud = suggestionTextBlock.Background;
					restoreHighlight = () => { suggestionTextBlock.Background = suggestionTextBlockBackgroud; };
					suggestionTextBlock.Background = Brushes.Yellow;
				}
			}
		}
	}
}
