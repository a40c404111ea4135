/*
 * Base view model for intro pages that holds a list of intro items and a selected index, and
 * derives the selected item from that index. Assigning a new list selects its first item.
 */
using App.Shell;
using IntroItems;
using System;
using System.Collections.Generic;
using ViewModels;

namespace App.Intro.ViewModels
{
  internal abstract class IntroPageViewModel : BaseWindowViewModel
  {
    private int _selectedIntroItemIndex;
    private Object _selectedIntroItem;
    private List<IIntroItem> _introItems;

    protected IntroPageViewModel(INavigationService view)
      : base(view)
    {
      _selectedIntroItemIndex = -1;
    }

    public IIntroItem SelectedIntroItem
    {
      get => (IIntroItem)_selectedIntroItem;
      private set => _selectedIntroItem = value;
    }

    public int SelectedIntroItemIndex
    {
      get => _selectedIntroItemIndex;
      set
      {
        if (SetProperty(ref _selectedIntroItemIndex, value))
        {
          // An index out of range gives a null item, for example -1, or 0 on an empty list.
          SelectedIntroItem = IntroItems != null && value >= 0 && value < IntroItems.Count ? IntroItems[value] : null;
        }
      }
    }

    public List<IIntroItem> IntroItems
    {
      get => _introItems;
      set
      {
        if (value == null)
        {
          throw new ArgumentNullException(nameof(IntroItems));
        }
        if (SetProperty(ref _introItems, value))
        {
          // Setting the field to -1 makes the assignment of 0 count as a change. The item is then
          // read from the new list even when index 0 was already selected.
          _selectedIntroItemIndex = -1;
          SelectedIntroItemIndex = 0;
        }
      }
    }
  }
}
