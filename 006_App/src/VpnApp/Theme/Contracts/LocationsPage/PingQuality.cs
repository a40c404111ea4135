/*
 * Three ping grades ordered from Good, zero, to Bad, two.
 */
namespace VpnApp.Theme.Contracts.LocationsPage
{
    public enum PingQuality
    {
        Good = 0,
        Middle = 1,
        Bad = 2
    }
}
