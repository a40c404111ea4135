/*
 * Builds a new absolute Uri by appending a query string to an existing one, choosing the joining
 * separator by whether the Uri already has a query.
 */
using System;
using UriExtensions;

namespace UriExtensions
{
    internal static class UriFactory
    {
        public static Uri ToUri(this object uri, object query)
        {
            // Uses Uri's equality operator, so only a null uri takes this branch.
            if (AreEqualUris(uri, null))
            {
                throw new ArgumentNullException((string)GetString(27738));
            }
            var url = uri;
            var s = url != null ? url.ToString() : null;
            // Uri.Query requires an absolute Uri and throws InvalidOperationException for a
            // relative one; the query argument is concatenated as given.
            if (IsNullOrEmpty(GetQuery(uri)))
            {
                return new Uri((string)ConcatParts(s, GetString(27748), query));
            }
            return new Uri((string)ConcatParts(s, GetString(6340), query));
        }

        internal static bool AreEqualUris(object left, object right)
        {
            return (Uri)left == (Uri)right;
        }

        internal static object GetString(int id)
        {
            return ResourceLoader.StringResources.GetString(id);
        }

        internal static object GetQuery(object uri)
        {
            return ((Uri)uri).Query;
        }

        internal static bool IsNullOrEmpty(object value)
        {
            return string.IsNullOrEmpty((string)value);
        }

        internal static object ConcatParts(object first, object second, object third)
        {
            return (string)first + (string)second + (string)third;
        }
    }
}
