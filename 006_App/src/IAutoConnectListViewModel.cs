using System.Windows.Input;

#nullable enable

/// <summary>
/// View model for the auto-connect list, with commands to add and remove entries.
/// </summary>
public interface IAutoConnectListViewModel
{
    /// <summary>Shows the auto-connect's process selector.</summary>
    ICommand CommandAdd { get; }
    
    /// <summary>Deletes the entry from the list.</summary>
    ICommand CommandRemove { get; }
}
