// Stand-in for the hidden-string holders the engine calls (Resources.StringResources, Resources.ResourceStrings and its
// StringResolver, StringResolver, StringTable, ResourceStore.ResourceStrings and RasEntryManager's Resources); the first commit does not hold their string
// table. Each returns a placeholder made from the id, "#" + id, and decodes nothing.
namespace Resources
{
    internal static class StringResources
    {
        internal static string GetString(int id) => "#" + id;

        internal static string Get(int id) => "#" + id;
    }

    internal static class ResourceStrings
    {
        internal static string Get(int id) => "#" + id;

        internal static class StringResolver
        {
            internal static string GetString(int id) => "#" + id;
        }
    }
}

namespace Calmedor.VpnLib
{
    internal static class StringResolver
    {
        internal static string Resolve(int id) => "#" + id;
    }

    internal static class StringTable
    {
        internal static string Get(int id) => "#" + id;

        internal static string GetString(int id) => "#" + id;
    }
}

namespace Diagnostics
{
    internal static class StringTable
    {
        internal static string GetString(int id) => "#" + id;
    }
}

namespace Logging
{
    internal static class ResourceStore
    {
        internal static class ResourceStrings
        {
            internal static string GetString(int id) => "#" + id;
        }
    }
}

namespace RasConnectionManagement
{
    internal static class Resources
    {
        internal static string VPN_EXCEPTION => "#" + nameof(VPN_EXCEPTION);
    }
}
