// Stand-in for a hidden-string holder that Calmedor.Common calls; the first commit does not hold its string
// table. It returns a placeholder made from the id and decodes nothing.
namespace YVgjxIjNU1LZmsHpXq
{
    internal static class R2BjPrDqxLnTAPycVG
    {
        internal static string bLDr3NoniT(int id) => "#" + id;
    }
}
