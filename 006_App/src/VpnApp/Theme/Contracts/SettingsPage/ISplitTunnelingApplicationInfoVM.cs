/*
 * An application row in split-tunneling settings: name, path, WPF icon, selection state and a
 * background flag.
 */
using System.Drawing;
using System.Windows.Media;

namespace VpnApp.Theme.Contracts.SettingsPage
{
    public interface ISplitTunnelingApplicationInfoVM
    {
        bool IsSelected { get; }
        bool ShowBackground { get; }
        ImageSource Icon { get; }
        string AppName { get; }
        string AppPath { get; }
    }
}
