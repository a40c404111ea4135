using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Calmedor.ComLib
{
    /// <summary>
    /// Built through the constructor, so State is always set; the other members default to null,
    /// false or None.
    /// </summary>
    [DataContract]
    public class ConnectionStateChanged
    {
        public ConnectionStateChanged(ConnectionState state)
        {
            State = state;
        }

        /// <summary>
        /// For CheckCurrentState message - forced state.
        /// </summary>
        [DataMember]
        public ConnectionStateForceMode ForceMode { get; set; }

        [DataMember]
        public ConnectionState State { get; set; }

        /// <summary>
        /// Nullable so that a state with no disconnect cause can carry null.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public DisconnectReason? DisconnectReason { get; set; }

        /// <summary>
        /// Can contain small status messages.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public string Message { get; set; }

        /// <summary>
        /// Sent with every state change.
        /// </summary>
        [DataMember]
        public bool ExternAdapterWatcherRunning { get; set; }

        /// <summary>Whether the connection runs through the fast proxy.</summary>
        [DataMember]
        public bool FastActive { get; set; }

        /// <summary>Whether the connection runs over a multihop route; null when the service does not say.</summary>
        [DataMember]
        public bool? MultihopActive { get; set; }

        /// <summary>
        /// Extra state used by client for error labeling.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public string Extra { get; set; }

        /// <summary>
        /// A WireGuard connect's answer about the client's access token: empty when the client must drop it.
        /// </summary>
        [DataMember]
        [CanBeNull]
        public string AccessToken { get; set; }
    }
}
