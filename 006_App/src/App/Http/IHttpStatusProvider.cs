using System.Net;

namespace App.Http
{
    internal interface IHttpStatusProvider
    {
        /// <summary>
        /// Returns null when there is no status code; IsStatusAvailable lets callers check first.
        /// </summary>
        HttpStatusCode? GetStatusCode();

        bool IsStatusAvailable();
    }
}
