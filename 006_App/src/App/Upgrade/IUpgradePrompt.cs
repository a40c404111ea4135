/*
 * Prompt exposing a single command that starts an upgrade.
 */
using System.Windows.Input;

namespace App.Upgrade
{
    public interface IUpgradePrompt
    {
        ICommand CommandUpgradeNow { get; }
    }
}
