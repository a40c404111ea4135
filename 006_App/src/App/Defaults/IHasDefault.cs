/*
 * Marks an item that can be flagged, and unflagged, as the default.
 */
namespace App.Defaults
{
    public interface IHasDefault
    {
        bool IsDefault { get; set; }
    }
}
