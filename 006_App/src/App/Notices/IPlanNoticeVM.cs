/*
 * Plan notice text with connect and upgrade-plan commands for binding.
 */
using System.Windows.Input;

namespace App.Notices
{
    public interface IPlanNoticeVM
    {
        ICommand CommandConnectToVPN { get; }
        ICommand CommandUpgradeYourPlan { get; }
        string Notice { get; }
    }
}
