using Calmedor.ComLib;

/// <summary>
/// The service's ".Configuration" channel as ServiceConnector hands it out (GetConfiguration); its
/// implementer is ServiceConfigurationBridge.ConfigurationProxy.
/// </summary>
internal interface ConnectionStateInfo : IConfiguration
{
}

/// <summary>
/// The service's ".Network" channel as ServiceConnector hands it out (GetNetwork); its implementer
/// is NetworkAddressService.
/// </summary>
internal interface ChannelInfo : INetwork
{
}
