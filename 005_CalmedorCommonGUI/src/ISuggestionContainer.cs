/*
 * Declares a container that yields its suggestion items as a typed sequence.
 */
namespace Calmedor.Common.GUI
{
    using System.Collections.Generic;

    public interface ISuggestionContainer
    {
        IEnumerable<SuggestionItem> GetItems();
    }
}
