/*
 * Exposes two commands: connect to the VPN and upgrade the plan.
 */
using System.Windows.Input;

namespace eXSVLia4Npus8hoObDg;

public interface IUpgradeViewModel
{
    ICommand CommandConnectToVPN { get; }

    ICommand CommandUpgradeYourPlan { get; }
}
