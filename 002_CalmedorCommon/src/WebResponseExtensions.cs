/*
 * Gets a response body stream without throwing on a missing response: a null response simply
 * yields null.
 */
using System.IO;
using System.Net;

namespace Calmedor.Common
{
    public static class WebResponseExtensions
    {
        public static Stream GetResponseStreamSafe(this WebResponse webResponse)
        {
            if (webResponse != null)
            {
                return webResponse.GetResponseStream();
            }

            return null;
        }
    }
}
