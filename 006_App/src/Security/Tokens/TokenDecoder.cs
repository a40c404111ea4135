/*
 * Turns a fetched server-list response into ServerEndpoint objects. LoadEntries rejects text that
 * looks like an HTML page, AES-decrypts the Base64 body with DecryptAes, and verifies and decodes
 * the result as a JWT with Jose. It then hands the payload to EnumerateEntries, which
 * Base64-decodes its "e" field and builds one endpoint per line. Each stage reports its failure to
 * the error logger and rethrows a plain Exception. FetchContentAsync supplies raw text over HTTP,
 * and DecodeEncodedJsonField reads the same "e" field without splitting it into lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Security.Cryptography;
using Jose;
using System.Net;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Calmedor.Common.Sentry;
using App.Network;

namespace Security.Tokens
{
    abstract class TokenDecoder
    {
        public static async Task<string> FetchContentAsync(object url) {
            var address = (string)url;
            string content;
            HttpClient client = null;
            try
            {
                client = new HttpClient();
                client.DefaultRequestHeaders.Add("User-Agent", "Calmedor/3");
                // GetStringAsync throws on a non-success status, and the finally block still
                // disposes the client. ConfigureAwait(false) lets the continuation run off the
                // caller's context.
                content = await client.GetStringAsync(address).ConfigureAwait(false);
            }
            finally
            {
                if (client != null)
                    client.Dispose();
            }
            return content;
        }

        public static string DecodeEncodedJsonField(object json) {

            var text = (string)json;
            // SelectToken returns null when "e" is absent, so a missing field ends in a
            // NullReferenceException rather than an empty string.
            var bytes = (byte[])Convert.FromBase64String(JObject.Parse(text).SelectToken("e").ToString().Trim());
            return Encoding.UTF8.GetString(bytes).Trim();
        }


        public static string DecryptAes(object data, object key)
        {
            string result;
            byte[] keyBytes;
            byte[] cipherBytes;
            cipherBytes = (byte[])(Convert.FromBase64String((string)data));
            using (var aes = Aes.Create())
            {
                if (aes == null)
                    throw new Exception("");
                aes.Mode = System.Security.Cryptography.CipherMode.ECB;
                aes.BlockSize = 128;
                aes.Padding = System.Security.Cryptography.PaddingMode.Zeros;
                aes.IV = Enumerable.Repeat((byte)0, 16).ToArray();
                keyBytes = Encoding.ASCII.GetBytes((string)key);
                // The key is padded with zero bytes up to the next multiple of 16. For example, a
                // 10-byte key becomes 16 bytes and a 20-byte key becomes 32, while a 16-byte key
                // is left as it is.
                if (keyBytes.Length % 16 != 0) {
                    var padded = new byte[((keyBytes.Length / 16) + 1) * 16];
                    Array.Copy(keyBytes, padded, keyBytes.Length);
                    keyBytes = padded;
                }
                aes.Key = keyBytes;
                using (var decryptor = aes.CreateDecryptor()) {
                    var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                    // Zero padding is not removed by the decryptor, so trailing NUL characters are
                    // trimmed here.
                    result = Encoding.UTF8.GetString(plainBytes).Trim('\0');
                    return result;
                }
            }
        }

        public static IEnumerable<ServerEndpoint> EnumerateEntries(object content)
        {
            var data = (string)content;
            var encoded = (string)JToken.Parse(data)["e"];
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).Trim();

            foreach (var line in text.Split(new char[] { '\n' }))
            {
                if (String.IsNullOrWhiteSpace(line))
                    continue;
                // Each line is expected to hold host;IP;label;timestamp. A line with fewer than
                // four fields, a bad IP or a timestamp not in the exact format throws.
                var fields = line.Split(new char[] { ';' });
                var endpoint = new ServerEndpoint();
                endpoint.SetHost(fields[0]);
                endpoint.IPAddress = IPAddress.Parse(fields[1]);
                endpoint.SetLabel(fields[2]);
                endpoint.SetLastSeen(DateTime.ParseExact(fields[3], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                // The method is a lazy iterator, so parse errors surface only during enumeration.
                // That is why LoadEntries calls ToList inside its try.
                yield return endpoint;
            }
        }

        public static List<ServerEndpoint> LoadEntries(object data, object key, object verificationKey)
        {
            // The flag is cleared when an HTML marker is found, so such responses are rethrown as
            // "Server" without being logged.
            var otherExceptions = true;
            string decrypted;
            try
            {
                foreach (var marker in new string[] { "!doctype", "pre" })
                    if (((string)data).IndexOf(marker, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        otherExceptions = false;
                        throw new Exception();
                    }

                decrypted = DecryptAes(data, key);
            }
            catch (Exception ex)
            {
                if (otherExceptions)
                    SentryLogger.Me.EnqueueException(ex, "Failure in decryption", new Dictionary<string, string>{
            {"data", (string)data},
          }, null);
                throw new Exception("Server");
            }
            string payload;
            try
            {
                // The signature is checked against verificationKey. A mismatch or malformed token
                // throws, and the decrypted text is logged with it.
                payload = JWT.Decode(decrypted, verificationKey, (JwtSettings)null, (string)null);
            }
            catch (Exception ex)
            {
                SentryLogger.Me.EnqueueException(ex, "Jose JWT decode exception", new Dictionary<string, string>
        {
          {"data64", decrypted}
        }, null);
                throw new Exception("Server");
            }
            try
            {
                return EnumerateEntries(payload).ToList();
            }
            catch (Exception ex)
            {
                SentryLogger.Me.EnqueueException(ex, "Server list parse error", new Dictionary<string, string>
        {
          {"data_jws", payload}
        }, null);
                // Unlike the earlier stages, this one keeps the original exception as the inner
                // exception.
                throw new Exception("Exception", ex);
            }
        }
    }
}
