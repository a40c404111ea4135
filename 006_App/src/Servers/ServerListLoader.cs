/*
 * Fetches the server list, decrypts it and parses it into network entries, blocking on the
 * asynchronous request. The API key is used only for the request, while the secret and CNG key are
 * passed only to the parsing step.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Calmedor.Common.Sentry;
using Networking;

namespace Servers
{
    internal class ServerListLoader : LoaderBase
    {
        private readonly string apiKey;
        private readonly string signatureApiKey;
        private readonly CngKey key;

        /// <summary>
        /// Only apiKey is checked for null, and secret and key are stored as given.
        /// </summary>
        public ServerListLoader(string apiKey, string secret, CngKey key)
        {
            if (apiKey == null)
                throw new ArgumentNullException(nameof(apiKey));
            this.apiKey = apiKey;
            this.signatureApiKey = secret;
            this.key = key;
        }

        public List<NetworkEntry> LoadServers()
        {
            string responseStr;
            try
            {
                // Result waits for the task, so a failed request surfaces here and is rethrown
                // wrapped, with the original as the inner exception.
                responseStr = ServerListService.RequestServerListAsync(apiKey).Result;
            }
            catch (Exception e)
            {
                throw new Exception("Failed to receive response from server: ", e);
            }

            string decryptedResponse;
            try
            {
                decryptedResponse = ServerListService.DecryptResponse(responseStr);
            }
            catch (Exception e)
            {
                // The encrypted text is attached to the error report before the wrapped exception
                // is thrown.
                SentryLogger.Me.EnqueueException(e, "Failed to decrypt encrypted response",
                    new Dictionary<string, string> { { "encrypted response", responseStr } });
                throw new Exception("Failed to decrypt the response: ", e);
            }

            return ServerListService.ParseServers(decryptedResponse, signatureApiKey, key);
        }
    }
}
