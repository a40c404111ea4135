/*
 * Abstract view model holding a list of intro items and the selected item and its index; assigning
 * a list selects its first item.
 */
using System;
using System.Collections.Generic;

namespace App.Views {
    using aVIMqeut7dKmc4nLHL;
    using lL30M4Tx0kwqqng8WLm;
    using ResourceLoader;
    using RuntimeBootstrap;

    internal abstract class IntroPageBase : ED9I3B3ndhKHohcDyg.ViewModelBase {
        private int selectedIntroItemIndex;
        private object selectedIntroItem;
        private List<IntroItem> introItems;

        protected IntroPageBase(PageHost host) : base(host) {
            EnsureRuntimeInitialized();
            InitializeServices();
            // -1 marks "nothing selected" until a list is assigned.
            selectedIntroItemIndex = -1;
        }
        public IntroItem SelectedIntroItem { get => (IntroItem)selectedIntroItem; private set => selectedIntroItem = value; }
        /// <summary>
        /// The item follows the index only when SetProperty reports a change; an index outside the
        /// list throws from the List indexer.
        /// </summary>
        public int SelectedIntroItemIndex { get => selectedIntroItemIndex; set { if (SetProperty(ref selectedIntroItemIndex, value, Resources.GetString(12232), null)) { SelectedIntroItem = IntroItems[value]; } } }
        /// <summary>
        /// The explicit item assignment covers an index already at 0, where no change is reported.
        /// An empty list throws on index 0.
        /// </summary>
        public List<IntroItem> IntroItems { get => introItems; set { if (value == null) { throw new ArgumentNullException(Resources.GetString(7268)); }if(SetProperty(ref introItems, value, Resources.GetString(12280), null)) { { SelectedIntroItemIndex = 0; SelectedIntroItem = introItems[0]; } } } }

        internal static void EnsureRuntimeInitialized() {
            Resources.J2BhwMHw6A();
        }
        internal static void InitializeServices() {
            ServiceRegistry.zW2D8MbzOS8mT();
        }
    }
}
