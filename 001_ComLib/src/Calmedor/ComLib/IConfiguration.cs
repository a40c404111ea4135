/*
 * Defines a WCF service contract with no declared session mode or callback, whose five
 * request-reply operations let a client read one string and push settings to the service.
 */
namespace Calmedor.ComLib
{
    using System.ServiceModel;
    using System.ServiceModel.Description;

    [ServiceContract]
    public interface IConfiguration
    {
        [OperationContract]
        string GetMachineId();

        [OperationContract]
        void SetAppDataFolder(string path);

        [OperationContract]
        void SetTrafficMonitorParams(TrafficMonitorParams trafficMonitorParams);

        [OperationContract]
        void SetAllowSleepWhenRasManActive(bool allow);

        [OperationContract]
        void SetServiceSettings(ServiceSettings config);
    }
}
