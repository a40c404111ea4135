/*
 * Connects local code to a remote log service. Outgoing entries go through LogMessage to the
 * client given to SetTarget, and batches arriving on the ILogCallback.MessagesLogged callback are
 * raised to LogEntryAdded subscribers. SetTarget must run before LogMessage or Ping can reach the
 * client.
 */
using System;
using Calmedor.ComLib;
using Calmedor.Common.Rpc;

namespace Calmedor.Service;

internal class Log : App.LogEvents.ILogSource, ILogCallback
{
    private ILog serviceClient;

    private EventHandler<LogEntry[]> _LogMessages;

    /// <summary>
    /// Adds a handler that is called when log messages are reported.
    /// </summary>
    public void AddMessagesLoggedHandler(EventHandler<LogEntry[]> value)
    {
        EventHandler<LogEntry[]> tmp = _LogMessages;
        EventHandler<LogEntry[]> comparand;
        // The combined delegate is built from a snapshot and stored only if the field still holds
        // that snapshot. Otherwise the loop retries with the newer value, so concurrent
        // subscriptions are not lost and no lock is needed.
        do
        {
            comparand = tmp;
            EventHandler<LogEntry[]> value2 = (EventHandler<LogEntry[]>)Delegate.Combine(comparand, value);
            tmp = System.Threading.Interlocked.CompareExchange(ref _LogMessages, value2, comparand);
        }
        while ((object)tmp != comparand);
    }

    /// <summary>
    /// Removes a handler that is called when log messages are reported.
    /// </summary>
    public void RemoveMessagesLoggedHandler(EventHandler<LogEntry[]> value)
    {
        EventHandler<LogEntry[]> tmp = _LogMessages;
        EventHandler<LogEntry[]> comparand;
        // This is the same retry loop as for adding. Removing a handler that is not subscribed
        // leaves the list unchanged.
        do
        {
            comparand = tmp;
            EventHandler<LogEntry[]> value2 = (EventHandler<LogEntry[]>)Delegate.Remove(comparand, value);
            tmp = System.Threading.Interlocked.CompareExchange(ref _LogMessages, value2, comparand);
        }
        while ((object)tmp != comparand);
    }

    public event EventHandler<LogEntry[]> LogEntryAdded
    {
        add => AddMessagesLoggedHandler(value);
        remove => RemoveMessagesLoggedHandler(value);
    }

    internal void SetTarget(ILog log)
    {
        // Rejecting null here makes a null client show up at setup instead of on a later call.
        serviceClient = log ?? throw new ArgumentNullException("log");
    }

    void ILogCallback.MessagesLogged(LogEntry[] e)
    {
        // The local copy keeps a concurrent unsubscribe from clearing the field between the null
        // check and the call.
        EventHandler<LogEntry[]> handler = _LogMessages;
        if (handler != null)
        {
            handler(this, e);
        }
    }

    public void LogMessage(LogEntry e)
    {
        ServiceMethod.Run(new Action(delegate
        {
            serviceClient.LogMessage(e);
        }));
    }

    public bool Ping()
    {
        try
        {
            return serviceClient.Ping();
        }
        catch (Exception)
        {
            // Any failure is reported as unreachable, including a call made before SetTarget.
            return false;
        }
    }
}
