/*
 * Binding contract for an auto-connect rule: on/off state, a delete command and selectable default
 * actions.
 */
using System.Collections;
using System.Windows.Input;

namespace App.AutoConnect
{
    public interface IAutoConnectionVM
    {
        bool IsActive { get; set; }
        ICommand CommandDelete { get; }
        IEnumerable AvailableAutoConnectDefaultActions { get; }
    }
}
