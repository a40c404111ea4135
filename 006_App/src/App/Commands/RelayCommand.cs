/*
 * Wraps a delegate as an ICommand. CanExecute uses the optional predicate, or returns true when
 * none was given. InvalidateOnDispatcher raises CanExecuteChanged through
 * DispatcherProvider.Current so that bound controls query it again.
 */
using App.UiDispatch;
using System;
using System.Windows.Input;

namespace App.Commands
{
  class RelayCommand : ICommand
  {
    private readonly Action<object> executeAction;
    private readonly Func<bool> canExecuteFunc;

    public RelayCommand(Action<object> executeAction, Func<bool> canExecuteFunc = null)
    {
      // Only the action is required, so Execute never needs a null check.
      this.executeAction = executeAction ?? throw new ArgumentNullException(nameof(executeAction));
      this.canExecuteFunc = canExecuteFunc;
    }

    public void Execute(object parameter)
    {
      executeAction(parameter);
    }

    public bool CanExecute(object parameter)
    {
      if (canExecuteFunc != null)
      {
        return canExecuteFunc();
      }
      return true;
    }

    public event EventHandler CanExecuteChanged;

    public void InvalidateOnDispatcher()
    {
      DispatcherProvider.Current.Invoke(() =>
      {
        // The handler is copied first so an unsubscribe between the check and the call cannot
        // leave it null.
        var handler = CanExecuteChanged;
        if (handler == null)
        {
          return;
        }
        handler(this, EventArgs.Empty);
      });
    }
  }
}
