/*
 * Wraps a DotRas VPN phonebook entry as a connection object that reports its state through
 * StateChanged. The public constructor writes the given DNS addresses and server host into every
 * profile under the entry and prepares a watcher. TryCreate instead attaches to an already active
 * RAS connection: it resolves the matching profile, records the connection handle and registers
 * the adapter through PrepareDialer. Dialer errors and watcher disconnections both become
 * Disconnected events, and disconnections are filtered by the stored handle.
 */
using System;
using System.Net;
using System.Linq;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;
using ConnectionEvents;
using DotRas;
using NetworkAdapters;
using RasConnectionManagement;
using System.Threading;
using VpnConnectionSetup;
using Adapters = Calmedor.VpnLib.Settings.NetworkAdapters;

namespace VpnClient
{
    internal partial class VpnConnection : IVpnConnection, IDisposable
    {
        public event EventHandler<ConnectionStateChanged> StateChanged;

        private static readonly Logger log = new Logger($"{typeof(VpnConnection).Name}");

        /// <summary>
        /// Handle of the tracked RAS connection; OnDisconnected ignores every other handle. In the
        /// shown code only the existing-connection constructor assigns it.
        /// </summary>
        private RasHandle connectionHandle;
        /// <summary>
        /// Shared watcher whose events stay off until PrepareDialer turns them on.
        /// </summary>
        private readonly RasConnectionWatcher watcher = new RasConnectionWatcher();

        private readonly string entryName;

        private RasDialer dialer;
        private readonly VpnProtocol protocol;
        private RasEntryWrapper profile;
        private readonly Adapters adapters;
        /// <summary>
        /// Lock taken by ApplyCredentials so credential updates do not interleave.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Constructor for a new connection.
        /// </summary>
        public VpnConnection(string entryName, VpnProtocol protocol, string serverHost, IPAddress[] addresses, Adapters adapters)
        {
            this.entryName = entryName ?? throw new ArgumentNullException(nameof(entryName));
            this.protocol = protocol;
            this.adapters = adapters;
            using (var p = new RasEntryManager(entryName))
            {
                foreach (var ps in p.EnumerateConnections())
                {
                    // Every profile stored under the entry gets the same addresses and host, so
                    // whichever profile is later dialled points at this server; ApplyDeviceSettings
                    // writes them to the phonebook.
                    ps.SetDnsAddresses(addresses, null);

                    ps.SetPhoneNumber(serverHost);
                    ps.ApplyDeviceSettings();
                }
            }

            InitializeWatcher();
        }

        /// <summary>
        /// Constructor for an existing connection.
        /// </summary>
        private VpnConnection(string entryName, RasConnection connection, Adapters adapters)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            this.entryName = entryName ?? throw new ArgumentNullException(nameof(entryName));
            this.adapters = adapters;
            using (var n = new RasEntryManager(entryName))
            {
                // First throws if no profile's entry name equals the connection's; TryCreate
                // catches that and moves on to the next candidate.
                profile = n.EnumerateConnections().First(v => connection.EntryName == v.GetEntryName());
            }

            // The Disconnected handler is attached before PrepareDialer enables events, so no
            // disconnection is raised without a handler in place.
            InitializeWatcher();

            protocol = profile.GetVpnProtocol();
            connectionHandle = connection.Handle;

            // connect is false, so attaching to a live connection raises no Connected event.
            // PrepareDialer reads profile and adapters, so both must already be set.
            PrepareDialer(false, connection);
        }

        private void InitializeWatcher()
        {
            watcher.EnableRaisingEvents = false;

            watcher.Disconnected += OnDisconnected;
        }

        /// <summary>
        /// Raises the StateChanged event.
        /// </summary>
        private void OnStateChanged(ConnectionStateChanged e)
        {
            StateChanged?.Invoke(this, e);
        }

        public void ApplyCredentials(System.Net.NetworkCredential credentials)
        {
            lock (syncRoot)
            {
                SetCredentials(credentials);
            }
        }

        /// <summary>
        /// Handles state change events from the pending RAS connection.
        /// </summary>
        private void OnDialerStateChanged(object sender, StateChangedEventArgs e)
        {
            log.Debug($"State Changed: {e.State}");

            // A nonzero ErrorCode is treated as a failed dial; 691 is mapped to BadCredentials and
            // any other code to Unknown, with the dialer's message passed along.
            if (e.ErrorCode != 0)
            {
                log.Warn(string.Format("Unable to connect: {0} ({1}).", e.ErrorMessage, e.ErrorCode));

                var cse = new ConnectionStateChanged(ConnectionState.Disconnected)
                {
                    DisconnectReason = e.ErrorCode == 691
                    ? DisconnectReason.BadCredentials
                    : DisconnectReason.Unknown
                };
                cse.Message = e.ErrorMessage;

                OnStateChanged(cse);
            }
        }

        /// <summary>
        /// Prepares the dialer session for the connection.
        /// </summary>
        private void PrepareDialer(bool connect, RasConnection connection)
        {
            // The adapter is named after the RAS device and labelled with the profile's entry
            // name, then added to the shared collection before it is refreshed.
            NetworkAdapter e = new NetworkAdapter(connection.Device.Name, profile.GetEntryName());
            adapters.Add(e);

            e.Refresh();

            if (!profile.GetDnsAddresses().IsEmptyOrWithNulls()
                && profile.GetDnsAddresses().All(p => !Equals(p, IPAddress.Any)))
            {
                e.SetDnsServers(profile.GetDnsAddresses().Select(p => p.ToString()).ToArray(), IpVersion.IPv4);
            }

            if (connect)
            {
                OnStateChanged(new ConnectionStateChanged(ConnectionState.Connected));
            }

            // Watcher events are enabled last, after the adapter and DNS setup are done.
            watcher.EnableRaisingEvents = true;

            log.Debug("Dial VPN Async");
        }

        /// <summary>
        /// Handles connection disconnections.
        /// </summary>
        private void OnDisconnected(object sender, RasConnectionEventArgs e)
        {
            // The watcher can report other RAS connections too; comparing handles keeps this
            // object from reacting to them.
            if (e.Connection.Handle != connectionHandle)
                return;

            log.Debug("Disconnected");

            ConnectionStateChanged cse = new ConnectionStateChanged(ConnectionState.Disconnected)
            {
                DisconnectReason = DisconnectReason.Unknown
            };

            cse.Message = "Disconnected";

            OnStateChanged(cse);
        }

        public VpnProtocol Protocol
        {
            get
            {
                return protocol;
            }
        }

        /// <summary>
        /// Searches the RAS entries and returns an existing connection.
        /// </summary>
        public static VpnConnection TryCreate(object entryName, Adapters adapters)
        {
            string[] names;

            // entryName is cast to string, so an argument of any other type throws here.
            using (var p = new RasEntryManager((string)entryName))
            {
                names = p.EnumerateConnections().Select(def => def.GetEntryName()).ToArray();
            }

            // Only active connections whose entry name matches one of the entry's profiles are
            // candidates.
            var conns = RasConnection.GetActiveConnections()
                .Where(d => names.Contains(d.EntryName)).ToList();

            foreach (var conn in conns)
            {
                var status = conn.GetConnectionStatus().ConnectionState;

                // A connection in a transitional state gets a single 200 ms wait before its status
                // is read again; if it is still not Connected, it is skipped.
                if (status != RasConnectionState.Connected && status != RasConnectionState.Disconnected)
                    Thread.Sleep(200);

                status = conn.GetConnectionStatus().ConnectionState;

                if (status == RasConnectionState.Connected)
                {
                    try
                    {
                        // The first connected candidate whose constructor succeeds is returned. A
                        // constructor failure is swallowed and the next candidate is tried, and
                        // null is returned if none succeed.
                        return new VpnConnection((string)entryName, conn, adapters);
                    }
                    catch(Exception) { }
                }
            }

            return null;
        }

        private bool MatchesEntryName(RasConnection connection)
        {
            return connection.EntryName == profile.GetEntryName();
        }

        private bool MatchesHandle(RasConnection connection)
        {
            return connection.Handle == connectionHandle;
        }

        #region IDisposable Support
        /// <summary>
        /// Takes the field by ref so it can be cleared after disposal, which makes a second call a
        /// no-op. Handlers are removed first so the disposed dialer raises nothing into this
        /// object.
        /// </summary>
        private void ReleaseDialer(ref RasDialer current)
        {
            RasDialer d = current;

            if (d != null)
            {
                d.DialCompleted -= OnDialCompleted;
                d.StateChanged -= OnDialerStateChanged;
                d.Dispose();
                current = null;
            }
        }
        #endregion
    }
}
