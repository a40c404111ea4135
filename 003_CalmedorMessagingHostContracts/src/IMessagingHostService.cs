/*
 * Declares the WCF service contract that clients call to read connection status, the current user
 * and the server list, and to connect or disconnect.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Calmedor.MessagingHost.Contracts
{
    [ServiceContract]
    public interface IMessagingHostService
    {
        [OperationContract]
        string GetConnectionStatus();

        [OperationContract]
        User GetUser();

        [OperationContract]
        List<Server>  GetServers();

        [OperationContract]
        void Disconnect();

        [OperationContract]
        void Connect(Int32 locationId);
    }
}
