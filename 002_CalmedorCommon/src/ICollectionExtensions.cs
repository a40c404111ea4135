/*
 * Adds a collection check that is true for a null, empty or null-containing collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calmedor.Common {
    public static class ICollectionExtensions {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsEmptyOrWithNulls<T>(this ICollection<T> o) {
            // Short-circuits, so a null collection returns true before Count is read.
            var nullCnt = o == null || o.Count == 0 || o.Any(x => x == null);
            return nullCnt;
        }
    }
}
