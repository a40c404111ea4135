// Stand-in for a hidden-string holder that Common.GUI calls; the first commit does not hold its string
// table. It returns a placeholder made from the id and decodes nothing.
namespace nHPy0KRFhlCYtN6o8b
{
    internal static class P895FqEtmfcBX5AmsT
    {
        internal static string iiDV80ofF6(int id) => "#" + id;
    }
}
