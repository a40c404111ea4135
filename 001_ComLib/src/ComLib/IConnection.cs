/*
 * Defines the duplex WCF contract for controlling the VPN connection. A session-bound client calls
 * operations such as Connect, Disconnect and GetCurrentConnectionState, and the service pushes
 * state changes, traffic figures and SoftEther update results back through IConnectionCallback.
 */
using System.ServiceModel;

namespace ComLib
{
    /// <summary>
    /// SessionMode.Required keeps each client on one session channel, which the callback contract
    /// uses to reach that client.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IConnectionCallback))]
    public interface IConnection
    {
        [OperationContract]
        void EnableNetwork();

        [OperationContract]
        void PrepareRasBook(string path);

        [OperationContract]
        void Connect(ConnectOptions options);

        [OperationContract]
        void Disconnect(bool hard);

        [OperationContract]
        bool CheckForExistingRasConnections();

        [OperationContract]
        ConnectionState GetCurrentConnectionState();

        [OperationContract]
        void BeginUpdateSoftEtherVpn(string url, string hash);
    }

    [ServiceContract]
    public interface IConnectionCallback
    {
        /// <summary>
        /// Every callback is one-way, so the service does not wait for the client to handle it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ConnectionStateChanged(ConnectionStateChanged state);

        [OperationContract(IsOneWay = true)]
        void SoftEtherVpnUpdated(string hash);

        [OperationContract(IsOneWay = true)]
        void NetworkDisabled();

        [OperationContract(IsOneWay = true)]
        void TrafficUpdate(TrafficInfo info);

        [OperationContract(IsOneWay = true)]
        void OnHideFirewallException();
    }
}
