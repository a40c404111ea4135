/*
 * Keeps a list of intro items and a selected index in step for a first-run window. Assigning
 * IntroItems resets the index to 0, which in turn sets SelectedIntroItem to the first item of the
 * new list. The constructor runs two static setup calls first and leaves the index at -1, so no
 * item counts as selected until a list is assigned.
 */
#pragma warning disable CS0108

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Windows;
using ai2orGp4u60u1lo9n5l;
using Bootstrap;
using Diagnostics2;
using PropertyChanged;
using w8Cl8D7sEss0mXlb3s;
using yxpSDeK274rTRCaUQn;

namespace IntroNavigation
{
    /// <summary>
    /// Представляет базовый класс окна первого запуска.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    internal abstract class IntroPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Получает текущую выбранную инструкцию.
        /// </summary>
        public IntroItem SelectedIntroItem { get; private set; }

        /// <summary>
        /// Получает или задает индекс текущей выбранной инструкции
        /// </summary>
        public int SelectedIntroItemIndex
        {
            get => selectedIntroItemIndex;
            set
            {
                // SelectedIntroItem is refreshed only when SetProperty reports a change. The index
                // must fall inside IntroItems, so a null list or an out-of-range value makes the
                // lookup throw.
                if (SetProperty(ref selectedIntroItemIndex, value, ResourceStrings.c4FyyTWpyJ(13320), null))
                    SelectedIntroItem = IntroItems[value];
            }
        }

        /// <summary>
        /// Получает или задает коллекцию инструкций.
        /// </summary>
        public List<IntroItem> IntroItems
        {
            get => introItems;
            set
            {
                if (value == null)
                    throw new ArgumentNullException(ResourceStrings.c4FyyTWpyJ(7900));

                if (SetProperty(ref introItems, value, ResourceStrings.c4FyyTWpyJ(13368), null))
                {
                    // Forcing the field to -1 first makes the next assignment of 0 count as a
                    // change even when the index was already 0, so SelectedIntroItem is re-read
                    // from the new list. An empty list makes IntroItems[0] throw here.
                    selectedIntroItemIndex = -1;
                    SelectedIntroItemIndex = 0;
                }
            }
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        protected IntroPageViewModel(IntroContext locale) : base(locale)
        {
            // Both setup calls run before any field is set. MessagingHostService makes the same
            // two calls.
            InitializeRuntime();

            PrepareEnvironment();

            // Set NonActive status for instruction item
            selectedIntroItemIndex = -1;
        }

        internal static void InitializeRuntime()
        {
            ResourceStrings.gZsyKCjfi8();
        }

        internal static void PrepareEnvironment()
        {
            RuntimeBootstrap.wSpCEfIzPZUvn();
        }

        private int selectedIntroItemIndex;

        private List<IntroItem> introItems;
    }
}
