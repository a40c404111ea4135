/*
 * Callback for ILog clients: one-way, and it delivers LogEntry arrays in batches.
 */
namespace Calmedor.ComLib
{
    using System.ServiceModel;

    [ServiceContract]
    public interface ILogCallback
    {
        [OperationContract(IsOneWay = true)]
        void MessagesLogged(LogEntry[] messages);
    }
}
