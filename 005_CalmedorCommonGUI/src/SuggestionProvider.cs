/*
 * Produces search suggestions for a filter string by walking the registered containers and
 * yielding the items whose names contain it, ignoring case. Each container comes wrapped with the
 * tabs and inner tab control that host it. A container is skipped unless its inner tab, its inner
 * tab control and the container itself are visible. Matching items are tagged with the holder they
 * came from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Calmedor.Common.GUI.Controls.Quicoly;
using Calmedor.Common.GUI.Helpers;

namespace Calmedor.Common.GUI
{
    public class SuggestionProvider : ISuggestionProvider
    {
        private readonly IEnumerable<SuggestionContainerHolder> m_suggestionContainers;

        public SuggestionProvider(IEnumerable<SuggestionContainerHolder> suggestionContainers)
        {
            m_suggestionContainers = suggestionContainers;
        }

        public IEnumerable GetSuggestions(string filter)
        {
            // An empty or whitespace filter yields nothing rather than every item.
            if (string.IsNullOrWhiteSpace(filter))
            {
                yield break;
            }

            foreach (var container in m_suggestionContainers)
            {
                // A null inner tab gives null here, which is not Visible, so holders without an
                // inner tab are always skipped; the inner tab control may be null.
                if (container.InnerTab?.Visibility != Visibility.Visible)
                {
                    continue;
                }
                if (container.InnerTabControl != null && container.InnerTabControl.Visibility != Visibility.Visible)
                {
                    continue;
                }
                // Containers must be ContentControls; any other type makes this cast throw.
                if (((ContentControl) container.Container).Visibility != Visibility.Visible)
                {
                    continue;
                }

                foreach (var item in container.Container.GetItems())
                {
                    // Items without an element, such as those built from a tab header, are never
                    // hidden by this check.
                    if (item.Element != null && item.Element.Visibility != Visibility.Visible)
                    {
                        continue;
                    }
                    // Substring match ignoring case: filter "mar" matches "Print - Margins".
                    if (item.Name.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // Set just before yielding, so an item reached through two containers keeps
                    // the holder it was last yielded with.
                    item.ContainerHolder = container;
                    yield return item;
                }
            }
        }
    }

    /// <summary>
    /// Bundles a suggestion container with the tabs and inner tab control around it; the provider
    /// checks the inner tab and inner tab control, while the outer tab is only carried along.
    /// </summary>
    public class SuggestionContainerHolder
    {
        private readonly TabItem m_outerTabItem;
        private readonly TabControl m_innerTabControl;
        private readonly TabItem m_innerTabItem;
        private readonly ISuggestionContainer m_container;

        /// <summary>
        /// Arguments come inner tab first, then outer tab, with the inner tab control last.
        /// </summary>
        public SuggestionContainerHolder(TabItem innerTab, TabItem outerTab, ISuggestionContainer container, TabControl innerTabControl)
        {
            m_innerTabItem = innerTab;

            m_outerTabItem = outerTab;
            m_container = container;
            m_innerTabControl = innerTabControl;
        }

        public TabItem OuterTab
        {
            get { return m_outerTabItem; }
        }

        public TabControl InnerTabControl
        {
            get { return m_innerTabControl; }
        }
        
        public TabItem InnerTab
        {
            get { return m_innerTabItem; }
        }

        public ISuggestionContainer Container 
        {
            get { return m_container; }
        }
    }

    public class SuggestionItem
    {
        private readonly string m_name;
        private readonly FrameworkElement m_element;

        /// <summary>
        /// Names the item after the header of the TabItem that FindLogicalParent returns, or after
        /// its Tag as text when the header is not a string; the item has no element.
        /// </summary>
        public static SuggestionItem FromParentTabItem(Control parentContainer)
        {
            var parent = parentContainer.FindLogicalParent<TabItem>();
            var header = parent.Header as string;
            return new SuggestionItem(header ?? Convert.ToString(parent.Tag), null);
        }

        /// <summary>
        /// Names the item after the control's caption, its content as text.
        /// </summary>
        public SuggestionItem(ContentControl element, string prefix = null)
            : this(Convert.ToString(element.Content), element, prefix)
        {
        }

        public SuggestionItem(string name, FrameworkElement element, string prefix = null)
        {
            m_element = element;
            // With prefix "Print" and name "Margins" the name becomes "Print - Margins"; an empty
            // prefix still adds the separator.
            m_name = prefix == null ? name : prefix + " - " + name;
        }

        /// <summary>
        /// Names the item after the label's text.
        /// </summary>
        public SuggestionItem(TextBlock element, string prefix = null)
            : this(element.Text, element, prefix)
        {
        }

        public string Name
        {
            get { return m_name; }
        }

        public FrameworkElement Element
        {
            get { return m_element; }
        }

        /// <summary>
        /// Null until SuggestionProvider yields the item.
        /// </summary>
        public SuggestionContainerHolder ContainerHolder { get; set; }
    }
}
