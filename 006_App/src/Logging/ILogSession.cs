/*
 * Declares a logging session that exposes its log sink, the current session item, configuration
 * state, connection info and host name. Callers subscribe to connection and item changes through
 * paired add and remove methods, and can refresh or start a new logging session.
 */
using Common.Logging;
using Common.Windows;
using BV33u1bXZ4PGYpAMpHs;
using IGy8uwbncmGkZSaT790;
using Logging;
using MTte6GbEfkxdNLcausC;
using System;
using System.Windows;
using UWQW9Zbgj08SRf5lYAo;
using z8cUm0bASW8BJW16b2L;

namespace Logging
{
    interface ILogSession
    {
        ILogSink Log { get; }
        ISessionState GetCurrentItem();
        IConfigurationChange GetCurrentState();
        ConnectionInfo Connection { get; }
        string GetHostName();

        void AddConnectionChanged(EventHandler<DataEventArgs<ConnectionInfo>> handler);
        void RemoveConnectionChanged(EventHandler<DataEventArgs<ConnectionInfo>> handler);
        void AddItemChanged(EventHandler<DataEventArgs<ISessionState>> handler);
        void RemoveItemChanged(EventHandler<DataEventArgs<ISessionState>> handler);
        void Refresh();
        void StartNewLoggingSession();
    }
}
