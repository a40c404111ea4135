/*
 * Answers, through one query method, whether the firewall is currently active.
 */
namespace App.Firewall
{
    internal interface IFirewallStatus
    {
        bool IsFirewallActive();
    }
}
