/*
 * Defines a duplex WCF contract for driving a connection. SessionMode.Required means it can only
 * be hosted on a session-capable binding, and each client must supply an IConnectionCallback
 * implementation for the service to call back into.
 */
namespace Calmedor.ComLib
{
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceModel;

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IConnectionCallback))]
    public interface IConnection
    {
        [OperationContract]
        void EnableNetwork();

        [OperationContract]
        void PrepareRasBook();

        [OperationContract]
        IPAddress RemoteAddress();

        [OperationContract]
        void Connect(ConnectOptions options);

        [OperationContract]
        void Disconnect(bool hard);

        [OperationContract]
        bool CheckForExistingRasConnections();

        [OperationContract]
        ConnectionInfo GetConnectionInfo();

        [OperationContract]
        ConnectionState GetCurrentConnectionState();

        [OperationContract]
        void BeginUpdateSoftEtherVpn(string url, string hash);

        /// <summary>
        /// Returns the same NetworkChangeInfo type that the callback's OnNetworkChange pushes, so a
        /// client can poll for that data as well as receive the one-way notification.
        /// </summary>
        [OperationContract]
        NetworkChangeInfo GetLastNonHandledNetworkChange();
    }
}
