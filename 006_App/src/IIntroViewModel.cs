using System.Collections.Generic;
using System.Windows.Input;

#nullable enable

/// <summary>Represents the intro VM.</summary>
public interface IIntroViewModel
{
    /// <summary>
    /// Starts the free trial flow from the intro.
    /// </summary>
    ICommand CommandStartTrial { get; }

    /// <summary><see langword="true"/> when busy.</summary>
    bool IsBusy { get; }

    /// <summary>
    /// Lets a user who already has an account skip the trial flow.
    /// </summary>
    ICommand CommandHaveAccount { get; }

    /// <summary>The item being displayed.</summary>
    IntroItem SelectedIntroItem { get; }

    /// <summary>Index of the current item.</summary>
    int SelectedIntroItemIndex { get; }

    /// <summary>Items being presented.</summary>
    List<IntroItem> IntroItems { get; set; }
}
