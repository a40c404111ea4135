/*
 * Two collection helpers: one treats a null, empty or null-containing collection alike, and the
 * other renders a collection as pipe-separated text with fixed strings for the null and empty
 * cases.
 */
namespace Calmedor.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class CollectionExtensions
    {
        public static bool IsEmptyOrWithNulls<T>(this ICollection<T> collection)
        {
            if (collection != null && collection.Count != 0)
            {
                return collection.Any(item => item == null);
            }
            // Null and empty collections give true, the same as a collection holding a null item.
            return true;
        }

        public static string StringJoin<T>(this ICollection<T> collection)
        {
            if (collection == null)
            {
                return @"null";
            }
            if (collection.Count <= 0)
            {
                return @"Count = 0";
            }
            // Items are formatted with their ToString, so [1, 2] becomes "1|2".
            return string.Join(@"|", collection);
        }
    }
}
