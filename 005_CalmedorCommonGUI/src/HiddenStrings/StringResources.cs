// Stand-in for a hidden-string holder that Common.GUI calls; the first commit does not hold its string
// table. It returns a placeholder made from the id and decodes nothing.
namespace Calmedor.Common.GUI.HiddenStrings
{
    internal static class StringResources
    {
        internal static string GetString(int id) => "#" + id;
    }
}
