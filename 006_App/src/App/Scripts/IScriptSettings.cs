/*
 * Script settings contract: editable path, a hash-mismatch flag with a confirm-recalculation
 * command, and option lists for visibility and invoke-as.
 */
using System.Windows.Input;

namespace App.Scripts
{
    public interface IScriptSettings
    {
        ICommand CommandConfirmRecalculateHashes { get; }

        bool HashesNotEquals { get; }

        string Path { get; set; }

        System.Collections.IEnumerable AvailableCustomScriptVisibilities { get; }
        System.Collections.IEnumerable AvailableCustomScriptInvokeAs { get; }
    }
}
