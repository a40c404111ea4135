// Stand-in for the hidden-string holders the GUI calls (ResourceLoader.StringResources, ResourceLoader.Resources);
// the first commit does not hold their string table. They return a placeholder made from the id and decode nothing.
namespace ResourceLoader
{
    internal static class StringResources
    {
        internal static string GetString(int id) => "#" + id;

        // There is no table to load.
        internal static void Initialize() { }
    }

    internal static class Resources
    {
        internal static string GetString(int id) => "#" + id;
    }
}

// Stand-in for the hidden-string holders the flag loader and App.Network.ServerEndpoint read
// (ResourceHost.ResourceLoader, ResourceHost.ResourceStrings); they return a placeholder made from the id and
// decode nothing.
namespace ResourceHost
{
    internal static class ResourceLoader
    {
        internal static string GetString(int id) => "#" + id;
    }

    internal static class ResourceStrings
    {
        internal static string qoHncRmNvC(int id) => "#" + id;
    }
}

// Stand-in for the obfuscator's runtime initialiser (Startup5.Bootstrap2.Run2), which the first commit does not
// hold either; with no string table there is nothing to set up.
namespace Startup5
{
    internal static class Bootstrap2
    {
        internal static void Run2() { }
    }
}

// Stand-in for the hidden-string holder UpdateChecker.NavigationDialog reads by member (Localization.Resources); it
// returns a placeholder made from the member's name and decodes nothing.
namespace Localization
{
    internal static class Resources
    {
        internal static string DC9iFQvBRx => "#" + nameof(DC9iFQvBRx);

        internal static string PDoJYpK3BS => "#" + nameof(PDoJYpK3BS);
    }
}

// Stand-in for the hidden-string holder the connection log reads the service log's file name from
// (Resources.ResourceLookup); it returns a placeholder made from the id and decodes nothing.
namespace Resources
{
    internal static class ResourceLookup
    {
        internal static string GetString(int id) => "#" + id;
    }
}
