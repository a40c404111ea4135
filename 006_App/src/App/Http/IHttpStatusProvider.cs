using System.Net;

namespace App.Http
{
    internal interface IHttpStatusProvider
    {
        /// <summary>
        /// Returns null when there is no status code; IsFailed flags a connection that failed without one.
        /// </summary>
        HttpStatusCode? GetStatusCode();

        bool IsFailed();
    }
}
