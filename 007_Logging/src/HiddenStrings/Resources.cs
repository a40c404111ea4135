// Stand-in for the hidden-string holders the service calls (i8PCKJPRtcPNHOR8Ujd.Resources and the Resources
// class VpnServiceHost names); the first commit does not hold their string table. Each returns a placeholder
// made from the id, "#" + id, and decodes nothing.
namespace i8PCKJPRtcPNHOR8Ujd
{
    internal static class Resources
    {
        internal static string K3WP2mFDs3(int id) => "#" + id;
    }
}

namespace VpnServiceHost
{
    internal static class Resources
    {
        internal static string K3WP2mFDs3(int id) => "#" + id;
    }
}
