using Calmedor.MessagingHost.Contracts;

namespace GntopS0Bx5V96SAjdh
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
