// Stand-in for the hidden-string holder the GUI calls (ResourceLoader.StringResources); the first commit
// does not hold its string table. It returns a placeholder made from the id and decodes nothing.
namespace ResourceLoader
{
    internal static class StringResources
    {
        internal static string GetString(int id) => "#" + id;
    }
}
