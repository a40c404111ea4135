/*
 * Declares the calls the service makes back into IConnection clients: six are one-way
 * notifications that the service sends without waiting for a reply.
 */
namespace Calmedor.ComLib
{
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceModel;

    [ServiceContract]
    public interface IConnectionCallback
    {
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

        [OperationContract(IsOneWay = true)]
        void OnNetworkChange(NetworkChangeInfo info);

        /// <summary>
        /// This one is request-reply, so the service's call waits until the client returns an
        /// IPAddress array.
        /// </summary>
        [OperationContract]
        IPAddress[] ApiResolve(string hostname, AddressFamily family);
    }
}
