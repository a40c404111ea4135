using System.Collections;
using System.Windows.Input;
using MessagingHost.Contracts;

/// <summary>
/// Represents the auto-connect entry.
/// </summary>
public interface IAutoConnectRuleViewModel
{
    /// <summary>
    /// Switches whether to rule is active or not.
    /// </summary>
    bool IsActive { get; set; }

    /// <summary>
    /// Deletes the item.
    /// </summary>
    ICommand CommandDelete { get; }

    /// <summary>
    /// Available actions.
    /// </summary>
    IEnumerable AvailableAutoConnectDefaultActions { get; }
}
