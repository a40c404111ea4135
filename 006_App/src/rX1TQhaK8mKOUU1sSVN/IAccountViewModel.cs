/*
 * Exposes one command for upgrading the account.
 */
using System.Windows.Input;

namespace rX1TQhaK8mKOUU1sSVN;

public interface IAccountViewModel
{
    ICommand CommandUpgradeNow { get; }
}
