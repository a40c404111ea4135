/*
 * Sessionful duplex contract for LogEntry messages: one-way LogMessage returns without a reply,
 * while request-reply Ping waits for a bool.
 */
namespace Calmedor.ComLib
{
    using System.ServiceModel;
    using System.ServiceModel.Description;

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ILogCallback))]
    public interface ILog
    {
        [OperationContract(IsOneWay = true)]
        void LogMessage(LogEntry entry);

        [OperationContract]
        bool Ping();
    }
}
