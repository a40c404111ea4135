/*
 * Exposes a notice text with commands to connect to the VPN or upgrade the plan.
 */
using System.Windows.Input;
namespace ViewModels.Upgrade;

public interface IUpgradePrompt
{
	ICommand CommandConnectToVPN { get; }

	ICommand CommandUpgradeYourPlan { get; }

	string Notice { get; }
}
