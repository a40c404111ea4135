/*
 * Supplies one process-wide IUiDispatcher: an instance set through SetInstance if there is one,
 * otherwise a lazily built wrapper around the WPF application's Dispatcher. The wrapper passes
 * each call and the shutdown event straight to that Dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using App.Dispatch;

namespace App.UiDispatch;

internal abstract class DispatcherProvider
{
    private static IUiDispatcher instance;

    /// <summary>
    /// Thread-safe Lazy: Application.Current.Dispatcher is read once, on first use, so the
    /// application must exist by then.
    /// </summary>
    private static readonly Lazy<IUiDispatcher> DefaultInstance =
        new Lazy<IUiDispatcher>(() => new DispatcherWrapper(Application.Current.Dispatcher), true);

    public static IUiDispatcher Current => GetInstance();

    public static IUiDispatcher GetInstance()
    {
        // A set instance wins; setting null falls back to the default.
        return instance ?? DefaultInstance.Value;
    }

    internal static void SetInstance(IUiDispatcher value)
    {
        instance = value;
    }

    private class DispatcherWrapper : IUiDispatcher
    {
        private readonly Dispatcher dispatcher;

        public DispatcherWrapper(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public event EventHandler ShutdownStarted
        {
            add
            {
                dispatcher.ShutdownStarted += value;
            }
            remove
            {
                dispatcher.ShutdownStarted -= value;
            }
        }

        public void Invoke(Action action)
        {
            dispatcher.Invoke(action);
        }

        public T Invoke<T>(Func<T> func)
        {
            return dispatcher.Invoke(func);
        }

        public void Shutdown()
        {
            dispatcher.InvokeShutdown();
        }

        public void BeginInvoke(Action action)
        {
            dispatcher.BeginInvoke(action, Array.Empty<object>());
        }

        public void BeginInvoke<T>(Func<T> func)
        {
            // Queues the delegate without waiting, so its return value is never seen by the
            // caller.
            dispatcher.BeginInvoke(func, Array.Empty<object>());
        }
    }
}
