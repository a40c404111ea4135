/*
 * Back command plus a flag telling the view whether it applies.
 */
using System.Windows.Input;

namespace App.Navigation.Back
{
    public interface IBackNavigation
    {
        ICommand CommandBack { get; }
        bool CanCommandBack { get; }
    }
}
