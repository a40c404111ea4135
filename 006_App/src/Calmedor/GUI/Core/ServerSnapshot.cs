/*
 * Groups one moment's account credentials, server details, two network lists, bandwidth statistics
 * and messages into a single object handed to GUI code. The fields are readonly, but the lists are
 * shared references, so their contents can still change.
 */
using System.Collections.Generic;
using App.Credentials;
using App.Servers;
using Calmedor.Core.Backend.Api;

namespace Calmedor.GUI.Core
{
    class ServerSnapshot
    {
        private readonly App.Credentials.Credentials2 state;
        private readonly ServerDetails connectionState;
        private readonly List<NetworkInfo> recentNetworks;
        private readonly List<NetworkInfo> publicNetworks;
        private readonly BandwidthStats updateState;
        private readonly List<Message> messages;

        /// <summary>
        /// No argument is checked or copied. Each getter returns exactly the reference passed here,
        /// null included.
        /// </summary>
        public ServerSnapshot(App.Credentials.Credentials2 state, ServerDetails connState, 
            List<NetworkInfo> recentNetworks, 
            List<NetworkInfo> publicNetworks,
            BandwidthStats updateState,
            List<Message> messages)
        {
            this.state = state;
            connectionState = connState;
            this.recentNetworks = recentNetworks;
            this.publicNetworks = publicNetworks;
            this.updateState = updateState;
            this.messages = messages;
        }

        public App.Credentials.Credentials2 GetAccount()
        {
            return state;
        }

        public ServerDetails GetLocation()
        {
            return connectionState;
        }

        /// <summary>
        /// Returns the list passed as recentNetworks.
        /// </summary>
        public List<NetworkInfo> GetServers()
        {
            return recentNetworks;
        }

        /// <summary>
        /// Returns the list passed as publicNetworks.
        /// </summary>
        public List<NetworkInfo> GetRelays()
        {
            return publicNetworks;
        }

        /// <summary>
        /// Returns the value passed as updateState.
        /// </summary>
        public BandwidthStats GetBandwidthStats()
        {
            return updateState;
        }

        public List<Message> Messages
        {
            get { return messages; }
        }
    }
}
