/*
 * WCF contract for host-level network tasks: adding and deleting hosts entries, flushing the ARP
 * cache and reading a MAC address.
 */
using System.ServiceModel;

namespace ComLib
{
    [ServiceContract]
    public interface INetwork
    {
        [OperationContract]
        void AddHostsEntry(string ip, string host);

        [OperationContract]
        void DeleteHostsEntry(string host);

        [OperationContract]
        void FlushArpCache();

        [OperationContract]
        string GetMacAddress();
    }
}
