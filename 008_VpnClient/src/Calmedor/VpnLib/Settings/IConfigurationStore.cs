namespace Calmedor.VpnLib.Settings
{
    /// <summary>Where a user's engine settings are kept between runs of the service.</summary>
    public interface IConfigurationStore
    {
        void Save(string value);

        string Load();
    }
}
