/*
 * Keeps a registry of LoggerWorker instances keyed by the Windows identity of the current WCF
 * service call, or by DefaultKey outside such calls. Each caller's log entries therefore go to its
 * own worker.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Calmedor.Common.Logging
{
  public abstract class LoggerWorkers
  {
    private static readonly IDictionary<string, LoggerWorker> workers = new Dictionary<string, LoggerWorker>();
    private static string defaultKey = string.Empty;

    private static string GetKey()
    {
      // Outside a WCF operation OperationContext.Current is null, so the key falls through to
      // DefaultKey.
      string key = Try.Catch<string>(() => OperationContext.Current?.ServiceSecurityContext?.WindowsIdentity.Name, null);
      if (key != null)
        return key;
      key = LoggerWorkers.DefaultKey;
      if (key != null)
        return key;
      return string.Empty;
    }

    public static string DefaultKey
    {
      get => LoggerWorkers.defaultKey;
      set => LoggerWorkers.defaultKey = value;
    }

    public static LoggerWorker Get()
    {
      LoggerWorker loggerWorker;
      // The dictionary is a plain Dictionary, so registration and lookup lock on it.
      lock (LoggerWorkers.workers)
      {
        if (!LoggerWorkers.workers.TryGetValue(LoggerWorkers.GetKey(), out loggerWorker))
          return null;
      }
      return loggerWorker;
    }

    public static LoggerWorker GetOrAdd(Func<LoggerWorker> factory)
    {
      LoggerWorker loggerWorker;
      lock (LoggerWorkers.workers)
      {
        // Get takes the same lock again, which a Monitor allows on the owning thread. Checking and
        // adding under one lock means the factory runs at most once per key.
        loggerWorker = LoggerWorkers.Get();
        if (loggerWorker == null)
        {
          loggerWorker = factory();
          LoggerWorkers.workers[LoggerWorkers.GetKey()] = loggerWorker;
        }
      }
      return loggerWorker;
    }
  }
}
