using System;
using App.Eventing;
using App.LogEvents;
using App.Logging.Levels;
using App.Vpn;

namespace App.Logging
{
    /// <summary>
    /// Gives access to the log level, the log source, the current session and connection, and the
    /// log folder.
    /// </summary>
    internal interface ILogService
    {
        /// <summary>
        /// The API session the service callback resolves server names through.
        /// </summary>
        IClientSession GetClientSession();

        void SetClientSession(IClientSession clientSession);

        ILogSource Log { get; }

        ConnectionStateInfo GetConfiguration();

        ChannelInfo GetNetwork();

        IVpnConnection Connection { get; }

        string GetLogFolder();

        /// <summary>
        /// Handlers receive the values as a ValuePairEventArgs pair of IVpnConnection.
        /// </summary>
        void AddConnectionHandler(EventHandler<ValuePairEventArgs<IVpnConnection>> handler);

        void RemoveConnectionHandler(EventHandler<ValuePairEventArgs<IVpnConnection>> handler);

        /// <summary>
        /// Configuration channel changes arrive as a ValuePairEventArgs pair of ConnectionStateInfo.
        /// </summary>
        void AddConfigurationHandler(EventHandler<ValuePairEventArgs<ConnectionStateInfo>> handler);

        void RemoveConfigurationHandler(EventHandler<ValuePairEventArgs<ConnectionStateInfo>> handler);

        void FlushLogs();

        void StartNewLoggingSession();
    }
}
