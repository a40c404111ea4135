/*
 * Event data holding a connection snapshot: its ConnectionState, the FastActive flag, a
 * reconnecting flag and an optional DisconnectReason, each stored without checks by its setter.
 */
using Calmedor.ComLib;
using System;

namespace App.ConnectionEvents
{
    internal class ConnectionStateEventArgs : EventArgs
    {
        /// <summary>
        /// Holds default(ConnectionState) until SetState is called.
        /// </summary>
        private ConnectionState state;
        private bool fastActive;
        private bool reconnecting;
        /// <summary>
        /// Stays null until SetDisconnectReason is given a value, so handlers must check HasValue
        /// before reading it.
        /// </summary>
        private DisconnectReason? disconnectReason;

        public ConnectionState GetState()
        {
            return this.state;
        }

        public void SetState(ConnectionState e)
        {
            this.state = e;
        }

        public bool FastActive
        {
            get
            {
                return this.fastActive;
            }
            set
            {
                this.fastActive = value;
            }
        }

        public bool GetReconnecting()
        {
            return this.reconnecting;
        }

        public void SetReconnecting(bool e)
        {
            this.reconnecting = e;
        }

        public DisconnectReason? GetDisconnectReason()
        {
            return this.disconnectReason;
        }

        public void SetDisconnectReason(DisconnectReason? e)
        {
            this.disconnectReason = e;
        }
    }
}
