/*
 * Inserts an item into a list kept in ascending order by scanning from the start.
 */
using System.Collections.Generic;

namespace ListExtensions
{
    internal static class SortedListExtensions
    {
        public static void InsertSorted<T>(this IList<T> collection, T item, IComparer<T> comparer = null)
        {
            if (comparer == null)
                comparer = Comparer<T>.Default;

            int index = 0;
            while (index < collection.Count && comparer.Compare(collection[index], item) < 0) index++;
            collection.Insert(index, item);
        }
    }
}
