/*
 * Keeps client proxies to four named-pipe WCF services: log, network, configuration and
 * connection. All four share one base pipe address read from configuration, and each proxy is
 * published through a property or setter that raises its own handler list when the reference
 * changes. FlushLogs takes a lock, reopens all four in a fixed order, pings the log service and
 * starts a new session id. Each open method also serves as its channel's Faulted handler, so a
 * faulted channel is closed and rebuilt without the caller's help. SetClientSession must run
 * before the connection channel is opened.
 */
using System;
using System.ServiceModel;
using System.Threading;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Service;
using Configuration;
using App.Eventing;
using App.Logging;
using App.Logging.Levels;
using App.LogEvents;
using App.Vpn;
using Notices2;
using ServiceConfigurationBridge;
using VpnConnectionClient;

namespace App.ServiceClient
{
    internal class ServiceConnector : ILogService
    {
        #region Data members
        /// <summary>
        /// Taken only by FlushLogs; reopens started from Faulted events run without it.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Base pipe address; each service appends a suffix, so a base of "X" gives endpoints such
        /// as "X.Log" and "X.Connection".
        /// </summary>
        private readonly string _pipeName;
        private readonly ILogger _logger;
        private IVpnConnection _connection;
        private ConnectionStateInfo _configuration;
        private ChannelInfo _network;
        private ILogSource _log;
        private IClientSession _clientSession;
        private string _logMessageSessionId;
        /// <summary>
        /// Handler lists are changed only through AddHandler and RemoveHandler, which swap the
        /// whole delegate atomically rather than locking.
        /// </summary>
        private EventHandler<ValuePairEventArgs<IVpnConnection>> _connectionChanged;
        private EventHandler<ValuePairEventArgs<ConnectionStateInfo>> _configurationChanged;
        private EventHandler<ValuePairEventArgs<ChannelInfo>> _networkChanged;
        private EventHandler<ValuePairEventArgs<ILogSource>> _logChanged;
        /// <summary>
        /// The channel each open method last opened successfully, kept so the next reopen can
        /// detach and close it in ReplaceChannel.
        /// </summary>
        private ICommunicationObject _logChannel, _networkChannel, _configurationChannel, _connectionChannel;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceConnector"/> class.
        /// </summary>
        public ServiceConnector()
        {
            _pipeName = GlobalConfig.Get("IpcIdentifier");
            _logger = LoggerFactory.Get("Log2Sentry");
            ((ILogConfiguration)_logger).LogToSentryOnNullLog = false;
        }


        #region Properties
        public IVpnConnection Connection
        {
            get { return _connection; }
            // Setting the same reference raises nothing. Each successful reopen creates a new
            // wrapper, so every reopen notifies subscribers.
            private set
            {
                if (ReferenceEquals(value, _connection))
                    return;

                var previous = _connection;
                _connection = value;

                // The delegate is copied first so a concurrent RemoveHandler that empties the
                // field cannot null it between the check and the call.
                var handler = _connectionChanged;
                if (handler != null)
                    handler(this, new ValuePairEventArgs<IVpnConnection>(previous, value));
            }
        }

        public ILogSource Log
        {
            get { return _log; }
            private set
            {
                if (ReferenceEquals(value, _log))
                    return;

                var previous = _log;
                _log = value;

                var handler = _logChanged;
                if (handler != null)
                    handler(this, new ValuePairEventArgs<ILogSource>(previous, value));
            }
        }

        public ConnectionStateInfo GetConfiguration()
        {
            return _configuration;
        }

        /// <summary>
        /// Same pattern as the Connection setter: no event for an identical reference, and the
        /// handler is read once before invoking.
        /// </summary>
        private void SetConfiguration(ConnectionStateInfo configuration)
        {
            if (ReferenceEquals(configuration, _configuration))
                return;

            var previous = _configuration;
            _configuration = configuration;

            var handler = _configurationChanged;
            if (handler != null)
                handler(this, new ValuePairEventArgs<ConnectionStateInfo>(previous, configuration));
        }

        public ChannelInfo GetNetwork()
        {
            return _network;
        }

        private void SetNetwork(ChannelInfo network)
        {
            if (ReferenceEquals(network, _network))
                return;

            var previous = _network;
            _network = network;

            var handler = _networkChanged;
            if (handler != null)
                handler(this, new ValuePairEventArgs<ChannelInfo>(previous, network));
        }

        public IClientSession GetClientSession()
        {
            return _clientSession;
        }

        /// <summary>
        /// Stores the session without raising any event. The connection channel binds its resolver
        /// to this value only when it next opens, so a later change waits for the next reopen.
        /// </summary>
        public void SetClientSession(IClientSession clientSession)
        {
            _clientSession = clientSession;
        }

        /// <summary>
        /// Returns the id set by StartNewLoggingSession, or null before the first call.
        /// </summary>
        public string GetLogFolder()
        {
            return _logMessageSessionId;
        }

        #endregion

        #region Change handlers
        public void AddConnectionHandler(EventHandler<ValuePairEventArgs<IVpnConnection>> handler)
        {
            AddHandler(ref _connectionChanged, handler);
        }

        public void RemoveConnectionHandler(EventHandler<ValuePairEventArgs<IVpnConnection>> handler)
        {
            RemoveHandler(ref _connectionChanged, handler);
        }

        public void AddConfigurationHandler(EventHandler<ValuePairEventArgs<ConnectionStateInfo>> handler)
        {
            AddHandler(ref _configurationChanged, handler);
        }

        public void RemoveConfigurationHandler(EventHandler<ValuePairEventArgs<ConnectionStateInfo>> handler)
        {
            RemoveHandler(ref _configurationChanged, handler);
        }

        public void AddNetworkHandler(EventHandler<ValuePairEventArgs<ChannelInfo>> handler)
        {
            AddHandler(ref _networkChanged, handler);
        }

        public void RemoveNetworkHandler(EventHandler<ValuePairEventArgs<ChannelInfo>> handler)
        {
            RemoveHandler(ref _networkChanged, handler);
        }

        public void AddLogHandler(EventHandler<ValuePairEventArgs<ILogSource>> handler)
        {
            AddHandler(ref _logChanged, handler);
        }

        public void RemoveLogHandler(EventHandler<ValuePairEventArgs<ILogSource>> handler)
        {
            RemoveHandler(ref _logChanged, handler);
        }

        /// <summary>
        /// Lock-free add: if another thread changes the field between the read and CompareExchange,
        /// the returned value differs from previous and the loop retries on top of it. Combining
        /// with a null field yields just the handler.
        /// </summary>
        private static void AddHandler<T>(ref EventHandler<T> field, EventHandler<T> handler)
        {
            EventHandler<T> current = field;
            EventHandler<T> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<T>)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref field, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Same retry loop for removal. Removing a handler that is not in the list leaves the
        /// delegate unchanged, and removing the last one sets the field to null.
        /// </summary>
        private static void RemoveHandler<T>(ref EventHandler<T> field, EventHandler<T> handler)
        {
            EventHandler<T> current = field;
            EventHandler<T> previous;
            do
            {
                previous = current;
                var remaining = (EventHandler<T>)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref field, remaining, previous);
            }
            while (current != previous);
        }
        #endregion

        #region Methods

        #region Service Connections

        /// <summary>
        /// Starts a new logging session with a freshly generated id.
        /// </summary>
        public void StartNewLoggingSession()
        {
            // Guid.ToString uses the default hyphenated 36-character format.
            var newSessionId = Guid.NewGuid();
            var sessionId = newSessionId.ToString();
            _logger.Debug("Started new logging session with id: " + sessionId);
            // The id is stored only after the debug line, which is written with the logger from
            // the constructor rather than the log service.
            _logMessageSessionId = sessionId;
        }
        #endregion

        #endregion

        #region ILogService implementation
        public void FlushLogs()
        {
            lock (_syncRoot)
            {
                // Order of reopening: log, network, configuration, then connection. The connection
                // step is the one that needs a client session.
                ConnectLogger(null, null);
                GetNetworkProxy(null, null);
                ConfigServicesConnection(null, null);
                ConfigureLogServerConnection(null, null);
                // Ping goes to whichever log source is current after the reopen above, before the
                // session id changes.
                Log.Ping();
                StartNewLoggingSession();
            }
        }
        #endregion

        #region Service Connections
        /// <summary>
        /// When called from a Faulted event, the sender is the faulted channel and is detached and
        /// closed before a replacement is built. When called with nulls, a new channel is opened
        /// next to the current one, which ReplaceChannel then closes.
        /// </summary>
        private void ConnectLogger(object sender = null, EventArgs e = null)
        {
            var commObject = sender as ICommunicationObject;

            if (commObject != null)
            {
                commObject.Faulted -= ConnectLogger;
                commObject.SafeClose();
            }

            // The callback object serves as the duplex instance context so the service can call
            // back into it. It gets its outbound channel only after the open succeeds.
            var serviceCallback = new Log();

            var factory = new DuplexChannelFactory<ILog>(new InstanceContext(serviceCallback),
                                                             new NetNamedPipeBinding(),
                                                             new EndpointAddress(_pipeName + ".Log"));

            var commClient = factory.CreateChannel();

            // On a failed open nothing changes: the old channel, its handler and the Log property
            // stay as they were.
            if (((ICommunicationObject)commClient).TryOpen())
            {
                ReplaceChannel(ref _logChannel, (ICommunicationObject)commClient, ConnectLogger);
                ((ICommunicationObject)commClient).Faulted += ConnectLogger;
                serviceCallback.SetTarget(commClient);
                // Assigned last so subscribers receive a source already bound to its open channel.
                Log = serviceCallback;
            }
        }

        private void ConfigServicesConnection(object sender = null, EventArgs e = null)
        {
            var commObject = sender as ICommunicationObject;

            if (commObject != null)
            {
                commObject.Faulted -= ConfigServicesConnection;
                commObject.SafeClose();
            }

            IConfiguration comClient;
            var factory = new ChannelFactory<IConfiguration>(new NetNamedPipeBinding(),
                                                                 new EndpointAddress(_pipeName + ".Configuration"));
            comClient = factory.CreateChannel();

            // As with the log channel, a failed open leaves the current configuration channel unchanged and
            // installs no fault handler.
            if (((ICommunicationObject)comClient).TryOpen())
            {
                ReplaceChannel(ref _configurationChannel, (ICommunicationObject)comClient, ConfigServicesConnection);
                ((ICommunicationObject)comClient).Faulted += ConfigServicesConnection;
                // A new ConfigurationProxy is created on every successful open, so the
                // configuration change event fires each time.
                SetConfiguration(new ConfigurationProxy(comClient));
            }

        }

        private void GetNetworkProxy(object sender = null, EventArgs e = null)
        {
            var commObject = sender as ICommunicationObject;

            if (commObject != null)
            {
                commObject.Faulted -= GetNetworkProxy;
                commObject.SafeClose();
            }

            // The factory is created inline and not kept; only the channel reaches
            // _networkChannel.
            var comClient = new ChannelFactory<INetwork>(new NetNamedPipeBinding(),
                                                              new EndpointAddress(_pipeName + ".Network")).CreateChannel();

            // A failed open keeps the previous network channel and installs no fault handler.
            if (((ICommunicationObject)comClient).TryOpen())
            {
                ReplaceChannel(ref _networkChannel, (ICommunicationObject)comClient, GetNetworkProxy);
                ((ICommunicationObject)comClient).Faulted += GetNetworkProxy;
                // Subscribers get a new NetworkAddressService wrapping the freshly opened channel.
                SetNetwork(new NetworkAddressService(comClient));
            }
        }


        private void ConfigureLogServerConnection(object sender = null, EventArgs e = null)
        {
            var commObject = sender as ICommunicationObject;

            if (commObject != null)
            {
                commObject.Faulted -= ConfigureLogServerConnection;
                commObject.SafeClose();
            }

            // GetClientSession() must already have been set through SetClientSession. A null value would
            // fail here, before any channel is created.
            var serviceCallback = new VpnConnection2(null);
            // The resolver is bound to the session held right now. Replacing the session later
            // affects this callback only after another reopen.
            serviceCallback.Resolver = new Func<string, Notice>(GetClientSession().FindServer);

            var factory = new DuplexChannelFactory<IConnection>(new InstanceContext(serviceCallback),
                                                                    new NetNamedPipeBinding(),
                                                                    new EndpointAddress(_pipeName + ".Connection"));
            var commClient = factory.CreateChannel();

            if (((ICommunicationObject)commClient).TryOpen())
            {
                ReplaceChannel(ref _connectionChannel, (ICommunicationObject)commClient, ConfigureLogServerConnection);
                ((ICommunicationObject)commClient).Faulted += ConfigureLogServerConnection;
                // SetInner gives the callback its outbound channel before Connection publishes it.
                serviceCallback.SetInner(commClient);
                Connection = serviceCallback;
            }
        }

        /// <summary>
        /// Closes the channel a reopen replaces, so repeated FlushLogs calls do not leave old
        /// channels open with their Faulted handlers attached.
        /// </summary>
        private static void ReplaceChannel(ref ICommunicationObject current, ICommunicationObject next, EventHandler handler)
        {
            // When the reopen came from a Faulted event, current is usually the same sender the
            // caller already detached and closed. The handler removal then has no effect, and
            // SafeClose is called on it a second time.
            if (current != null)
            {
                current.Faulted -= handler;
                current.SafeClose();
            }
            // Only the caller's field is updated. The caller attaches the Faulted handler to next
            // after this returns.
            current = next;
        }
        #endregion
    }
}
