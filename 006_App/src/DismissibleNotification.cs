/*
 * Base for notifications that the user or a timer can close. Dismissal raises a multicast handler
 * list whose argument marks an automatic dismissal with true and a manual one with false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;

abstract partial class DismissibleNotification : BindableBase
{
    private EventHandler<DismissEventArgs> _dismissed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDismissedHandler(EventHandler<DismissEventArgs> handler)
    {
        _dismissed += handler;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveDismissedHandler(EventHandler<DismissEventArgs> handler)
    {
        _dismissed -= handler;
    }

    private readonly ICommand ICommandDismiss;
    public ICommand CommandDismiss => ICommandDismiss;

    public override bool SupportsDismissing => true;

    public abstract NotificationType Type { get; }

    /// <summary>
    /// Starts the timer.
    /// </summary>
    /// <param name="seconds">The time in seconds before this notification is dismissed.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAutoDismiss(double seconds = 5)
    {
        // Each call creates its own timer, so calling twice dismisses twice. DispatcherTimer ticks
        // on the dispatcher of the thread that created it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };

        timer.Tick += delegate
        {
            // Stopped on the first tick so this timer dismisses only once.
            timer.Stop();
            OnCommandDismiss(true);
        };

        timer.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCommandDismiss(bool e)
    {
        // The null-conditional invoke makes dismissing with no handlers a no-op.
        _dismissed?.Invoke(this, new DismissEventArgs(e));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExecuteDismiss(object parameter)
    {
        // The manual path passes false, unlike the timer's true.
        OnCommandDismiss(false);
    }
}
