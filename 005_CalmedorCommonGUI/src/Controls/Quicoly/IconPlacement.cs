/*
 * Lists the two sides, left or right, where an icon can sit.
 */
namespace Calmedor.Common.GUI.Controls.Quicoly
{
    public enum IconPlacement
    {
        Left,
        Right
    }
}
