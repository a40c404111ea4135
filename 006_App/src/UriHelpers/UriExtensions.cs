/*
 * Appends a query string to a URI and picks one of two resource separators, depending on whether
 * the URI already has a query; a null uri throws ArgumentNullException.
 */
using ResourceApi;
using System;

namespace UriHelpers
{
    static class UriExtensions
    {
        public static Uri ToUriWithQuery(this object uri, object query)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(StringResources.voEoRKAYfy(23818));
            }
            var uriText = uri.ToString();

            // uri is cast here, so it must really be a Uri and not just any object.
            if (String.IsNullOrEmpty(((Uri)uri).Query))
            {
                return new Uri(uriText + StringResources.voEoRKAYfy(23828) + (string)query);
            }
            else
            {
                return new Uri(uriText + StringResources.voEoRKAYfy(5834) + (string)query);
            }
        }
    }
}
