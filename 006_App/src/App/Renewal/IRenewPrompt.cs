/*
 * Renewal prompt exposing a message and the command that starts renewal.
 */
using System.Windows.Input;

namespace App.Renewal
{
    public interface IRenewPrompt
    {
        string Message { get; }
        ICommand CommandRenew { get; }
    }
}
