/*
 * Hosts the settings tabs and links their searchable content to a shared auto-complete box. On
 * load it walks the root tabs, their nested tab controls and direct grid children, wraps each
 * ISuggestionContainer found in a holder, and gives the list to a new SuggestionProvider. Choosing
 * a suggestion switches to its tabs and paints its element yellow, and the stored restore action
 * undoes that paint before the next choice.
 */
using Calmedor.Common.GUI;
using Calmedor.Common.GUI.Controls.Quicoly;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SettingsPanel
{
	public partial class SettingsView : UserControl
	{
		private SuggestionItem selectedSuggestion;

		private Action restoreHighlight;

		public SettingsView()
		{
			InitializeComponent();
			// In the designer no handlers are attached, so no provider is built and no log tailing
			// starts.
			if (!DesignModeDetector.IsDesignMode)
			{
				Loaded += OnLoaded;
				Unloaded += OnUnloaded;
			}
		}

		/// <summary>
		/// Leaving the page stops the connection log's following of the service log.
		/// </summary>
		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			ConnectionLog.SubscribeToLog();
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			SuggestionCollector collector = default(SuggestionCollector);
			collector.Holders = new List<SuggestionContainerHolder>();
			foreach (TabItem tabItem in rootTabControl.Items)
			{
				object content = tabItem.Content;
				ISuggestionContainer suggestionContainer = content as ISuggestionContainer;
				if (suggestionContainer != null)
				{
					// Top-level containers are tied only to their own tab, and the nested-tab
					// arguments stay null.
					SuggestionContainerHolder item = new SuggestionContainerHolder(null, tabItem, suggestionContainer, null);
					collector.Holders.Add(item);
					continue;
				}
				if (content is TabControl tabControl)
				{
					CollectSuggestionContainers(tabControl, tabItem, ref collector);
					continue;
				}
				if (content is Grid grid)
				{
					// Only direct grid children are checked, and deeper panels are not searched.
					foreach (object child in grid.Children)
					{
						ISuggestionContainer childContainer = child as ISuggestionContainer;
						if (childContainer != null)
						{
							SuggestionContainerHolder item2 = new SuggestionContainerHolder(null, tabItem, childContainer, null);
							collector.Holders.Add(item2);
						}
						else if (child is TabControl innerTabControl)
						{
							CollectSuggestionContainers(innerTabControl, tabItem, ref collector);
						}
					}
				}
			}
			AutoCompleteTextBox.Provider = new SuggestionProvider(collector.Holders);
			ConnectionLog.StartTailing();
		}

		public SuggestionItem SelectedSuggestion
		{
			get
			{
				return selectedSuggestion;
			}
			set
			{
				if (value == selectedSuggestion)
				{
					return;
				}
				// Undo the previous highlight before switching, since each context saves the brush
				// it replaced.
				restoreHighlight?.Invoke();
				selectedSuggestion = value;
				if (value == null)
				{
					return;
				}
				SuggestionContainerHolder containerHolder = value.ContainerHolder;
				rootTabControl.SelectedItem = containerHolder.OuterTab;
				// Nested holders also select their inner tab, found through the TabControl that
				// owns that TabItem.
				if (containerHolder.InnerTab != null)
				{
					((TabControl)ItemsControl.ItemsControlFromItemContainer(containerHolder.InnerTab)).SelectedItem = containerHolder.InnerTab;
				}
				if (value.Element == null)
				{
					return;
				}
				HighlightContext context = new HighlightContext();
				FrameworkElement frameworkElement = value.Element;
				// Button is tested before Control because a Button is also a Control, so buttons
				// get a yellow foreground instead of a background.
				context.actionButton = frameworkElement as Button;
				if (context.actionButton != null)
				{
					context.savedForeground = context.actionButton.Foreground;
					restoreHighlight = new Action(context.RestoreForeground);
					context.actionButton.Foreground = Brushes.Yellow;
					return;
				}
				context.targetControl = frameworkElement as Control;
				if (context.targetControl != null)
				{
					context.savedBackground = context.targetControl.Background;
					restoreHighlight = new Action(context.RestoreBackground);
					context.targetControl.Background = Brushes.Yellow;
					return;
				}
				// TextBlock is not a Control, so it needs its own branch, and other element types
				// are only navigated to.
				context.labelTextBlock = frameworkElement as TextBlock;
				if (context.labelTextBlock != null)
				{
					context.savedLabelBackground = context.labelTextBlock.Background;
					restoreHighlight = new Action(context.RestoreLabelBackground);
					context.labelTextBlock.Background = Brushes.Yellow;
				}
			}
		}

		/// <summary>
		/// Adds a holder for each direct TabItem of a nested tab control whose content is a
		/// container, recording both the inner tab and its outer tab.
		/// </summary>
		private static void CollectSuggestionContainers(TabControl tabControl, TabItem outerTab, ref SuggestionCollector collector)
		{
			foreach (TabItem tabItem in tabControl.Items)
			{
				ISuggestionContainer suggestionContainer = tabItem.Content as ISuggestionContainer;
				if (suggestionContainer != null)
				{
					SuggestionContainerHolder item = new SuggestionContainerHolder(tabItem, outerTab, suggestionContainer, tabControl);
					collector.Holders.Add(item);
				}
			}
		}
	}
}
