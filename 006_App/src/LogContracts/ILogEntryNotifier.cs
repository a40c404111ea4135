/*
 * Extends ILog with an event that hands subscribers each added batch of log entries as an array.
 */
using System;
using Calmedor.ComLib;

namespace LogContracts
{
    internal interface ILogEntryNotifier : ILog
    {
        event EventHandler<LogEntry[]> LogEntryAdded;
    }
}
