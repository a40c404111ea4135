/*
 * Fetches a server list over HTTP and parses the response text into ConnectionEntry objects
 * through HttpHelper.
 */
using System;
using System.Collections.Generic;
using Config.Providers;
using ConnectionLogs;
using Http;
using Localization;

namespace ServerList
{
    class ServerListLoader : ProviderBase
    {
        private readonly object authkey;
        private readonly object hashIp;
        private readonly object httpTimeout;

        public List<ConnectionEntry> LoadServers()
        {
            string response;
            try
            {
                // Blocks on .Result until the request finishes. Any failure, including the
                // AggregateException a faulted task raises, is rethrown with the
                // ServerBrowserFailed message and the original as the inner exception.
                response = HttpHelper.GetStringAsync(authkey).Result;
            }
            catch (Exception ex)
            {
                throw new Exception(ServerBrowserFailed, ex);
            }
            return HttpHelper.ParseServerJson(response, hashIp, httpTimeout);
        }
    }
}
