/*
 * Holds the outcome of one HTTP call: an optional status code, a fault flag, any WebException and
 * a value of type T, each with a get and set pair. The static ParseResponse delegate turns a
 * response body into a T by JSON deserialization.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Calmedor.Common;
using Newtonsoft.Json.Linq;
using Calmedor.Common.Logging;
using System.IO;

namespace Http
{
    internal class ApiResult<T> : ResultBase
    {
        /// <summary>
        /// Never throws. A missing stream, or any failure while reading or deserializing, is logged
        /// and yields default(T), which is null for reference types. The logger is created through
        /// loggerFunc only on these paths.
        /// </summary>
        public static readonly Func<HttpWebResponse, Func<ILogger>, T> ParseResponse = (response, loggerFunc) =>
        {
            try
            {
                Stream stream = response.GetResponseStreamSafe();
                if (stream == null)
                {
                    loggerFunc().Warn("Response stream is empty");
                    return default(T);
                }

                return JsonHelper.DeserializeFromStream<T>(stream, true, null);
            }
            catch (Exception e)
            {
                loggerFunc().Error("Failed to deserialize the response", e);
                return default(T);
            }
        };

        /// <summary>
        /// Nullable, so a result can hold no status at all.
        /// </summary>
        private HttpStatusCode? statusCode;
        private bool isFaulted;
        private WebException webException;
        private T value;

        public HttpStatusCode? GetStatusCode()
        {
            return statusCode;
        }

        public void SetStatusCode(HttpStatusCode? statusCode)
        {
            this.statusCode = statusCode;
        }

        public bool GetIsFaulted()
        {
            return isFaulted;
        }

        public void SetIsFaulted(bool isFaulted)
        {
            this.isFaulted = isFaulted;
        }

        public WebException GetWebException()
        {
            return webException;
        }

        public void SetWebException(WebException webException)
        {
            this.webException = webException;
        }

        public T GetValue()
        {
            return value;
        }

        public void SetValue(T value)
        {
            this.value = value;
        }
    }
}
