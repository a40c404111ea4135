/*
 * Prompt offering two commands: connect to the VPN or upgrade the plan.
 */
using System.Windows.Input;

namespace App.Plans
{
    public interface IVpnUpgradePrompt
    {
        ICommand CommandConnectToVPN { get; }
        ICommand CommandUpgradeYourPlan { get; }
    }
}
