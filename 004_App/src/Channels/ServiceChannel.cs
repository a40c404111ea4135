using Calmedor.MessagingHost.Contracts;

namespace Channels
{
    /// <summary>
    /// An opened channel to the GUI's messaging-host service, as HostLauncher hands it out.
    /// </summary>
    internal class ServiceChannel
    {
        public ServiceChannel(IMessagingHostService service)
        {
            Service = service;
        }

        public IMessagingHostService Service
        {
            get;
        }
    }
}
