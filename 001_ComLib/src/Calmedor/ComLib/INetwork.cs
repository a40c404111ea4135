/*
 * Plain request-reply WCF contract with two operations and no callback or session mode.
 */
namespace Calmedor.ComLib
{
    using System.ServiceModel;

    [ServiceContract]
    public interface INetwork
    {
        [OperationContract]
        void FlushArpCache();

        [OperationContract]
        string GetMacAddress();
    }
}
