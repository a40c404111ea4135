/*
 * Duplex WCF contract: a client sends log entries one-way and checks that the service is alive
 * with Ping, and the service can push batches of entries back.
 */
using System.ServiceModel;

namespace ComLib
{
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ILogCallback))]
    public interface ILog
    {
        [OperationContract(IsOneWay = true)]
        void LogMessage(LogEntry entry);

        [OperationContract]
        bool Ping();
    }

    [ServiceContract]
    public interface ILogCallback
    {
        [OperationContract(IsOneWay = true)]
        void MessagesLogged(LogEntry[] messages);
    }
}
