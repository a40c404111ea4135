/*
 * Appends a query fragment to a URI, joining with "?" when it has no query and "&" otherwise.
 */
using System;


namespace App.Uris
{
    static class UriHelper
    {

        public static Uri BuildUriWithQuery(this Object e, Object i)
        {
            var uri = (Uri)e;
            return uri == null
                ? throw new ArgumentNullException("main")
                : string.IsNullOrEmpty(uri.Query)
            ? new Uri(uri.ToString() + "?" + (string)i)
            : new Uri(uri.ToString() + "&" + (string)i);
        }
    }


}
