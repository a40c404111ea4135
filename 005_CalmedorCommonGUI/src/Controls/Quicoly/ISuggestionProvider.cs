/*
 * Declares a source that returns untyped suggestions matching a filter string.
 */
namespace Calmedor.Common.GUI.Controls.Quicoly
{
    using System.Collections;

    public interface ISuggestionProvider
    {
        IEnumerable GetSuggestions(string filter);
    }
}
