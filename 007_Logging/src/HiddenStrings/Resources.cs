// Stand-in for the hidden-string holders the service calls (HiddenStrings.Resources and the Resources
// class VpnServiceHost names); the first commit does not hold their string table. Each returns a placeholder
// made from the id, "#" + id, and decodes nothing.
namespace HiddenStrings
{
    internal static class Resources
    {
        internal static string GetString(int id) => "#" + id;
    }
}

namespace VpnServiceHost
{
    internal static class Resources
    {
        internal static string GetString(int id) => "#" + id;
    }
}
