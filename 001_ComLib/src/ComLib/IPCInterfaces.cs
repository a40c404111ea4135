/*
 * Declares IConfiguration, a WCF contract without callbacks that returns the machine id and takes
 * settings such as the app data folder, traffic monitor parameters and ServiceSettings.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using JetBrains.Annotations;

namespace ComLib
{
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
