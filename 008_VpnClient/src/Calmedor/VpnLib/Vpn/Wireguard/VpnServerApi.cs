/*
 * Sends HTTPS POST requests with JSON bodies to a VPN control server to log in, to connect with a
 * WireGuard public key and to disconnect. The public Do methods call the generic API, which builds
 * the credential payload and picks a port. It then turns any non-OK status into a typed exception.
 * HandleAPI wraps such calls and maps those exceptions to a ConnectionStateChanged. Calls share
 * the discovered Port, the last status code, the session token from DoConnect and the certificate
 * flags set during each TLS handshake. Hostname and Server must be set before any request, because
 * both are read unconditionally.
 */
using Calmedor.Common;
using Calmedor.ComLib;

using Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;

using Newtonsoft.Json;


namespace Calmedor.VpnLib.Vpn.Wireguard
{
    public class VpnServerApi
    {
        public string AccessToken { get => accessToken; set => accessToken = value; }
        public string Username { set => username = value; }
        public string Password { set => password = value; }
        /// <summary>
        /// The payload's hostname field uses only the first dot-separated label, so "a.b.c" sends
        /// "a", while the full name goes into the Host header; a null value throws here.
        /// </summary>
        public string Hostname { set { hostname = value; shortHostname = value.Split('.')[0]; } }
        public string Server { set => server = value; }

        /// <summary>
        /// Copied from the last successful DoConnect response.
        /// </summary>
        public bool IsTokenStale { get => isTokenStale; private set => isTokenStale = value; }

        /// <summary>
        /// Zero means no port has answered yet; once a probe gets any HTTP status, that port is
        /// stored here and reused without further probing.
        /// </summary>
        public ushort Port { get => port; private set => port = value; }
        public bool IsCertificateValid { get => isCertificateValid; private set => isCertificateValid = value; }
        public bool IsOurCA { get => isOurCA; private set => isOurCA = value; }
        private readonly string sniHost;
        private readonly string[] certificatePins;
        private readonly ushort[] ports;
        private readonly int timeout;
        private readonly string clientVersion;

        /// <summary>
        /// Set by DoConnect and sent by DoDisconnect; it is still null if no connect has succeeded.
        /// </summary>
        private string sessionToken;
        private string username;
        private string password;
        private string hostname;
        private string server;
        private string shortHostname;
        /// <summary>
        /// Status of the most recent request; null when no HTTP response arrived, such as on a
        /// timeout, a refused connection or a rejected certificate.
        /// </summary>
        private HttpStatusCode? statusCode;
        private string accessToken;
        private bool isTokenStale;
        private ushort port;
        private bool isCertificateValid;
        private bool isOurCA;

        public VpnServerApi()
        {
            sniHost = Resources.StringResources.GetString(28278);
            certificatePins = Configuration.GlobalConfig.Get<string[]>(Resources.StringResources.GetString(28294));
            // Candidate ports, tried in this order only while Port is 0.
            ports = new ushort[] { 432, 443 };
            // Milliseconds, applied as HttpWebRequest.Timeout.
            timeout = 5000;
            clientVersion = Configuration.GlobalConfig.Get(Resources.StringResources.GetString(28320));
        }

        public string DoAccessToken()
        {
            // The response body is deserialized as a JSON string value.
            return API<string>("login");
        }
        public string DoDisconnect()
        {
            return API<string>("disconnect", new Dictionary<string, string>() { { "sessionId", sessionToken } });
        }
        public ConnectResponse DoConnect(string publicKey)
        {
            // If API throws, the staleness flag and the session token keep their previous values.
            ConnectResponse response = API<ConnectResponse>(Resources.StringResources.GetString(27734), new Dictionary<string, string>() { { Resources.StringResources.GetString(27754), publicKey } });
            IsTokenStale = response.StaleAccessToken;
            sessionToken = response.SessionToken;
            return response;
        }

        /// <summary>
        /// Returns func's result, or default on failure; changeState is null on success without a
        /// reason, DISCONNECTED with the given reason on success with a reason, or DISCONNECTED
        /// with a reason and message chosen from the exception type. For example, an
        /// UnauthorizedException with errorOperation "login" yields AUTH_FAILED, "login: invalid
        /// access token" and an empty AccessToken.
        /// </summary>
        public T HandleAPI<T>(Func<T> func, string errorOperation, out ConnectionStateChanged changeState, DisconnectReason? DisconnectReason_ = null)
        {
            T result = default;
            // Created up front so each catch branch only has to fill in the reason and the
            // message.
            changeState = new ConnectionStateChanged(ConnectionState.DISCONNECTED);
            try
            {
                result = func();

                if (!DisconnectReason_.HasValue)
                {
                    changeState = null;
                }
                else
                {
                    changeState.DisconnectReason = DisconnectReason_;
                }
            }

            catch (UnauthorizedException)
            {
                changeState.DisconnectReason = DisconnectReason.AUTH_FAILED;
                changeState.Message = errorOperation + ": invalid access token";
                changeState.AccessToken = string.Empty;
            }

            catch (UpgradeException)
            {
                changeState.DisconnectReason = DisconnectReason.CLIENT_VERSION_TOO_OLD;
                changeState.Message = errorOperation + ": upgrade calmedor";
            }

            catch (InvalidServerCertificate)
            {
                changeState.DisconnectReason = DisconnectReason.INVALID_CERTIFICATE;
                changeState.Message = errorOperation + ": invalid endpoint certificate";
            }

            catch (Exception ex)
            {
                changeState.DisconnectReason = DisconnectReason.UNKNOWN;
                changeState.Message = errorOperation + ": " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Serializes the shared fields plus the caller's data into one JSON body, sends it, and
        /// raises an exception for every status other than OK.
        /// </summary>
        private T API<T>(string path, Dictionary<string, string> additionalData = null)
        {
            var allData = new Dictionary<string, string>
            {
                { "hostname", shortHostname },
                { "clientVersion", clientVersion }
            };

            // A token, even an empty one, replaces username and password; the credentials are sent
            // only while AccessToken is null.
            if (AccessToken != null)
                allData.Add("accessToken", AccessToken);
            else
            {
                allData.Add("username", username);
                allData.Add("password", password);
            }

            if (additionalData != null)
            {
                foreach (var keyValuePair in additionalData)
                {
                    // Caller keys cannot override the base keys, so an extra "hostname" entry is
                    // silently dropped.
                    if (!allData.ContainsKey(keyValuePair.Key))
                        allData.Add(keyValuePair.Key, keyValuePair.Value);
                }
            }

            var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(allData));

            T result = default;

            // Once a port is known, no other port is tried, even if this one fails.
            if (Port != 0)
            {
                result = API<T>(path, Port, content, true);
            }
            else
            {
                foreach (var port in ports)
                {
                    result = API<T>(path, port, content, true);
                    // Any HTTP status, even an error, marks the port as reachable. If no port
                    // answers, Port stays 0 and statusCode stays null.
                    if (statusCode.HasValue)
                    {
                        Port = port;
                        break;
                    }
                }
            }

            if (statusCode == HttpStatusCode.OK)
                return result;

            switch (statusCode) {
                case HttpStatusCode.Unauthorized:
                    throw new UnauthorizedException();
                case HttpStatusCode.Gone:
                    throw new UpgradeException();
                // No HTTP response at all; the certificate flag set by the most recent handshake
                // callback separates a rejected certificate from other failures.
                case null:
                    if (!IsCertificateValid)
                        throw new InvalidServerCertificate();
                    else
                        throw new Exception("Connect failed");
                default:
                    // The status code is inserted numerically into a format string from the
                    // resources.
                    throw new Exception(string.Format(Resources.StringResources.GetString(28128), (int)statusCode.Value));
            }
        }
        /// <summary>
        /// Performs one POST and records the outcome in statusCode instead of throwing for HTTP
        /// errors.
        /// </summary>
        private T API<T>(string path, ushort port, byte[] content, bool convertResult = true)
        {
            // On port 443 only the first label of sniHost goes into the path; other ports use the
            // whole value.
            var sni = port == 443 ? sniHost.Split('.')[0] : sniHost;

            var result = string.Empty;
            try
            {
                // The URL targets Server when it is non-empty, bracketed if it contains a colon as
                // an IPv6 literal does; otherwise it targets hostname. The Host header is always
                // hostname.
                var ip = server.Length == 0 ? hostname : server.IndexOf(':') == -1 ? server : "[" + server + "]";

                var request = (HttpWebRequest)WebRequest.Create($"https://{ip}:{port}/{sni}/api/v2/{path}");
                request.Host = hostname;
                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                // Runs during the handshake and sets IsCertificateValid and IsOurCA, which the
                // outer API reads.
                request.ServerCertificateValidationCallback = ValidateServerCertificate;
                request.Timeout = timeout;
                // Each request uses its own connection.
                request.KeepAlive = false;
                // Format: product/assembly file version/OS version.
                request.UserAgent = Configuration.GlobalConfig.Get("product") + "/" + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + "/" + Environment.OSVersion.Version;
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = content.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }

                // HttpWebRequest throws WebException for error statuses, so those arrive in the
                // catch block.
                var response = (HttpWebResponse)request.GetResponse();
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                }
                statusCode = response.StatusCode;

                if (statusCode != HttpStatusCode.OK)
                    return default;
            }
            catch (WebException ex)
            {
                // ex.Response is null for timeouts, connection failures and rejected certificates,
                // which leaves statusCode null.
                statusCode = ((HttpWebResponse)ex.Response)?.StatusCode;
                ex.Response?.Close();

                return default;
            }
            // Every caller in this class passes true, so the raw-string path is not used here.
            if (!convertResult)
                return (T)Convert.ChangeType(result, typeof(T));

            return JsonConvert.DeserializeObject<T>(result);
        }

        public class Endpoint
        {
            private string ip;
            private ushort port;
            private string zone;

            [JsonProperty("IP")] public string IP { get => ip; set => ip = value; }
            [JsonProperty("Port")] public ushort Port { get => port; set => port = value; }
            [JsonProperty("Zone")] public string Zone { get => zone; set => zone = value; }
        }

        /// <summary>
        /// Properties map to the JSON keys in the attributes; note that DNS is upper case, unlike
        /// the other keys.
        /// </summary>
        public class ConnectResponse
        {
            private string publicKey;
            private Endpoint endpoint;
            private string presharedKey;
            private ulong persistentKeepalive;
            private string[] allowedIps;
            private string[] dns;
            private string[] gateway;
            private bool staleAccessToken;
            private string sessionToken;

            [JsonProperty("publicKey")] public string PublicKey { get => publicKey; set => publicKey = value; }
            [JsonProperty("endpoint")] public Endpoint Endpoint { get => endpoint; set => endpoint = value; }
            [JsonProperty("presharedKey")] public string PresharedKey { get => presharedKey; set => presharedKey = value; }
            [JsonProperty("persistentKeepalive")] public ulong PersistentKeepalive { get => persistentKeepalive; set => persistentKeepalive = value; }
            [JsonProperty("allowedIps")] public string[] AllowedIPs { get => allowedIps; set => allowedIps = value; }
            [JsonProperty("DNS")] public string[] DNS { get => dns; set => dns = value; }
            [JsonProperty("gateway")] public string[] Gateway { get => gateway; set => gateway = value; }
            [JsonProperty("staleAccessToken")] public bool StaleAccessToken { get => staleAccessToken; set => staleAccessToken = value; }
            [JsonProperty("sessionToken")] public string SessionToken { get => sessionToken; set => sessionToken = value; }
        }

        /// <summary>
        /// Raised for 401 and mapped by HandleAPI to AUTH_FAILED.
        /// </summary>
        public class UnauthorizedException : Exception
        {

        }
        /// <summary>
        /// Raised for 410 Gone and mapped to CLIENT_VERSION_TOO_OLD.
        /// </summary>
        public class UpgradeException : Exception
        {

        }

        /// <summary>
        /// Raised when no response arrived and the last handshake did not accept the certificate.
        /// </summary>
        public class InvalidServerCertificate : Exception
        {

        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Reset on every handshake so a previous result cannot carry over.
            IsOurCA = false;

            // A chain trusted by the system is accepted only if the certificate's pin appears in
            // the configured list.
            if (errors == System.Net.Security.SslPolicyErrors.None)
                return IsCertificateValid = certificatePins.Contains(X509CertificateExtensions.CalculatePin(certificate));

            // Any error other than chain errors alone, such as a name mismatch or combined flags,
            // is rejected outright.
            if (errors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                return IsCertificateValid = false;

            // Rebuilds the chain without revocation checks and with unknown roots allowed, adding
            // the CA certificate loaded from the machine configuration as an extra store.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.VerificationTime = DateTime.Now;

            var ourCA = new X509Certificate2(Configuration.GlobalConfig.Get("ca009QaRfdsHBN_file", Configuration.From.LocalMachine));
            chain.ChainPolicy.ExtraStore.Add(ourCA);

            if (!chain.Build(new X509Certificate2(certificate)))
                return IsCertificateValid = false;

            // The configured CA must appear somewhere in the built chain, matched by thumbprint.
            if (chain.ChainElements.Cast<X509ChainElement>().All(ce => ce.Certificate.Thumbprint != ourCA.Thumbprint))
                return IsCertificateValid = false;

            IsOurCA = true;
            // Accepted unless the setting equals "False"; when it does, the certificate's pin must
            // also be in the configured list.
            return IsCertificateValid = 
                !Configuration.GlobalConfig.Get("vpn.WG.verifyServerCertificates").Equals("False") ||
                certificatePins.Contains(X509CertificateExtensions.CalculatePin(certificate));
        }
    }
}
