using System;
using System.Linq;
using System.Net;
using Calmedor.ComLib;
using DotRas;
using RasConnectionManagement;

namespace VpnClient
{
    internal partial class VpnConnection
    {
        public void AddStateChangedHandler(EventHandler<ConnectionStateChanged> handler) => StateChanged += handler;

        public void RemoveStateChangedHandler(EventHandler<ConnectionStateChanged> handler) => StateChanged -= handler;

        /// <summary>Nothing calls it; a RAS connection has nothing to switch.</summary>
        public void SetEnabled(bool enabled)
        {
        }

        /// <summary>
        /// Dials the phonebook entry of this connection's protocol; the outcome comes back through the
        /// dialer's events as state changes.
        /// </summary>
        private void SetCredentials(NetworkCredential credentials)
        {
            using (var book = new RasEntryManager(entryName))
            {
                profile = book.FindEntry(protocol);
            }

            ReleaseDialer(ref dialer);
            dialer = new RasDialer { EntryName = profile.GetEntryName(), PhoneBookPath = entryName, Credentials = credentials };
            dialer.StateChanged += OnDialerStateChanged;
            dialer.DialCompleted += OnDialCompleted;
            connectionHandle = dialer.DialAsync();
        }

        /// <summary>
        /// A dial that failed was already reported by OnDialerStateChanged with its error code; a
        /// connected one is attached and reported Connected.
        /// </summary>
        private void OnDialCompleted(object sender, DialCompletedEventArgs e)
        {
            if (!e.Connected)
                return;

            try
            {
                lock (syncRoot)
                {
                    connectionHandle = e.Handle;
                    PrepareDialer(true, RasConnection.GetActiveConnections().First(MatchesHandle));
                }
            }
            catch (Exception ex)
            {
                log.Error("Attaching the dialled connection failed", ex);
                OnStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) { DisconnectReason = DisconnectReason.Unknown, Message = ex.Message });
            }
        }

        /// <summary>
        /// Hangs up the connection; the watcher then reports Disconnected. A dial that never connected is
        /// reported Disconnected here.
        /// </summary>
        public void Disconnect(bool silent)
        {
            lock (syncRoot)
            {
                ReleaseDialer(ref dialer);
            }

            if (!silent)
                OnStateChanged(new ConnectionStateChanged(ConnectionState.Disconnecting));

            RasConnection connection = RasConnection.GetActiveConnections().FirstOrDefault(MatchesHandle);
            if (connection != null)
                connection.HangUp();
            else
                OnStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) { DisconnectReason = DisconnectReason.UserRequested });
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                ReleaseDialer(ref dialer);
            }

            watcher.Dispose();
        }
    }
}
