#nullable enable

#pragma warning disable
using VpnApp.Theme.Contracts.SettingsPage;

/// <summary>
/// <see cref="ISplitTunnelingApplicationInfoVM"/> view model.
/// </summary>
public interface ISplitTunnelingAppViewModel : ISplitTunnelingApplicationInfoVM
{
    /// <summary>
    /// Whether this VM is selected or not.
    /// </summary>
    bool Selected
    {
        // Writable so the view can toggle selection through binding.
        get;
        set;
    }
}
