/*
 * Sends usage events and user reports as JSON POST requests to the hosted service's usage
 * endpoints, and checks the server's TLS certificate against a configured list of public-key pins.
 * Authenticate posts a report to the heartbeat endpoint and waits for the reply. ScheduleSend and
 * DispatchReport post a conversion event to the active endpoint. All requests go through
 * SendJsonRequest, which wraps the outcome in a ResponseParser. The certificate callback raises
 * StateChanged when it rejects a certificate because its pin is not in the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using App.Authentication;
using App.Events;
using App.Logging;
using App.Version;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Newtonsoft.Json;
using GlobalConfig = Configuration.GlobalConfig;

namespace Feedback
{
    internal class ReportSender : IAuthenticationService, IStatusEventSource
    {
        /// <summary>
        /// Used only through GetMacAddress to add a "mac" entry to each usage event.
        /// </summary>
        private readonly HardwareIdentity.IMacAddressProvider macAddressProvider;
        private readonly IAppVersionInfo versionInfo;
        private readonly ILogger logger;
        /// <summary>
        /// Never assigned here, so the cast in SendJsonRequest gives each request a null cache
        /// policy.
        /// </summary>
        private static readonly object nullRequestCachePolicy;
        /// <summary>
        /// Despite the name, ValidateRemoteCertificate accepts a certificate only if its pin
        /// appears in this list, read once from configuration.
        /// </summary>
        private readonly string[] excludedPublicKeys;
        public event EventHandler<CertificateErrorEventArgs> StateChanged;
        private readonly string usageApiUrl;

        public ReportSender(HardwareIdentity.IMacAddressProvider macAddressProvider, IAppVersionInfo versionInfo)
        {
            // The base URL is host, then API path, then "usage/". Requests append "heartbeat" or
            // "active" to it.
            this.usageApiUrl = GlobalConfig.Get("hosted_service_host") + GlobalConfig.Get("hosted_service_api_url") + "usage/";

            if (versionInfo == null) throw new ArgumentNullException("cacheClearer");
            this.versionInfo = versionInfo;
            if (macAddressProvider == null) throw new ArgumentNullException("settingsManager");
            this.macAddressProvider = macAddressProvider;
            this.logger = LoggerFactory.Get("UsageUploader");
            ((ILogConfiguration)this.logger).LogToSentryOnNullLog = false;
            this.excludedPublicKeys = GlobalConfig.Get<string[]>("public_key_pinning_exclude");
        }

        /// <summary>
        /// Empty or null email is sent as JSON null. The call blocks for up to 30 seconds and
        /// returns false when no result was parsed as well as when the server reports failure.
        /// </summary>
        public bool Authenticate(string email, string message, string title, IDictionary<string, string> requestDiagnostics,
            string session, string code)
        {
            var body = JsonConvert.SerializeObject(new ErrorReport { Email = string.IsNullOrEmpty(email) ? null : email, Message = message, Title = title, Payload = requestDiagnostics, ID = code, EventId = session });
            return this.SendJsonRequest<StatusResponse>(this.usageApiUrl + "heartbeat", "POST", body, 30000).GetResult()?.Success ?? false;
        }

        /// <summary>
        /// Runs on a thread-pool task, so the caller returns at once. A delay above zero sleeps
        /// that pool thread before sending, and zero or less sends immediately.
        /// </summary>
        public void ScheduleSend(Settings settings, Usage.ConversionEvent reason, int delayMs = 0)
        {
            Task.Run(delegate
            {
                if (delayMs > 0)
                {
                    System.Threading.Thread.Sleep(delayMs);
                }

                this.DispatchReport(settings, reason);
            });
        }

        /// <summary>
        /// Events are dropped silently when the stored UUID is null, empty or whitespace, because
        /// the message is keyed by that UUID.
        /// </summary>
        public void DispatchReport(Settings settings, Usage.ConversionEvent reason)
        {
            string uuid = settings.Credentials.Uuid;
            if (string.IsNullOrWhiteSpace(uuid))
                return;
            this.SendReport(reason, uuid);
        }

        private void SendReport(Usage.ConversionEvent reason, string uuid)
        {
            var data = new Messaging.EventMessage { Uuid = uuid };
            data.Source = "service_app";
            data.Payload = new Dictionary<string, string>();
            data.Payload.Add("version", this.versionInfo.Version.ToString());
            // A failed MAC lookup still lets the event be sent, with the fallback value given as
            // Try.Catch's second argument.
            string macAddress = Try.Catch<string>(this.GetMacAddress, null);
            data.Payload.Add("mac", macAddress);
            switch (reason)
            {
                case Usage.ConversionEvent.FreeTrialActivation:
                    data.MessageType = "trial_started";
                    break;
                case Usage.ConversionEvent.FirstVpnConnection:
                    data.MessageType = "first_connection";
                    break;
                case Usage.ConversionEvent.BandwidthLimitReached:
                    data.MessageType = "bandwidth_consumption";
                    break;
                case Usage.ConversionEvent.Purchase:
                    data.MessageType = "license_purchased";
                    break;
                case Usage.ConversionEvent.Uninstall:
                    data.MessageType = "uninstall";
                    break;
                // Any other reason is sent under its enum member name, so new enum values still
                // produce a message type.
                default:
                    data.MessageType = reason.ToString();
                    break;
            }

            var body = JsonConvert.SerializeObject(data);
            // The response is not checked, so a failed upload is only recorded by the debug log in
            // SendJsonRequest.
            this.SendJsonRequest<object>(this.usageApiUrl + "active", "POST", body, 30000);
        }

        /// <summary>
        /// The method is always POST. requestName only names the sub-logger and log lines, and
        /// timeout is in milliseconds. A WebException is stored in the result rather than thrown;
        /// other exceptions propagate.
        /// </summary>
        private ResponseParser<T> SendJsonRequest<T>(string url, string requestName, string json = null, int timeout = 6000)
        {
            var result = new ResponseParser<T>();
            var uri = new Uri(url);
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.CachePolicy = ((RequestCachePolicy)nullRequestCachePolicy);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                // Builds the user agent as configured name, app version and OS version joined by
                // slashes. For example, version 1.2 on OS 10.0 ends in "/1.2/10.0".
                webRequest.UserAgent = (((GlobalConfig.Get("api_user") + "/") + this.versionInfo.Version) + "/") + System.Environment.OSVersion.Version;
                // Closes the connection after each request, so every call opens a new connection
                // and gets a fresh certificate check.
                webRequest.KeepAlive = false;
                // Set on each request, so pinning applies per request rather than process-wide.
                webRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.ValidateRemoteCertificate);
                webRequest.Timeout = timeout;
                if (json != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(json);
                    using (var dataStream = webRequest.GetRequestStream())
                        dataStream.Write(bytes, 0, bytes.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    result.SetResult(ResponseParser<T>.parserFactory(response, () => this.logger.GetSubLogger(requestName)));
                    result.SetStatusCode(response.StatusCode);
                }
                // A result equal to default(T), such as null for reference types, is logged but
                // still returned to the caller.
                if (EqualityComparer<T>.Default.Equals(result.GetResult(), default(T)))
                {
                    this.logger.Warn("request result is null: " + requestName);
                }
            }
            catch (System.Net.WebException ex)
            {
                result.SetWebException(ex);
                // The status code stays null when the failure had no HTTP response, such as a
                // timeout or DNS error.
                result.SetStatusCode((ex.Response as HttpWebResponse)?.StatusCode);
                if (!string.IsNullOrEmpty(requestName))
                {
                    // Reading the error body is wrapped in Try.Catch because ex.Response may be
                    // null, so only the log line loses the body.
                    var body = Try.Catch<string>(delegate
                    {
                        using (var sr = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            return sr.ReadToEnd();
                        }
                    }, null);
                    this.logger.Debug("request: " + requestName + " ex: " + ex.Message + " response: " + body);
                }
            }
            return result;
        }

        private bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain,
            SslPolicyErrors error)
        {
            var webreq = (HttpWebRequest)sender;
            // Any chain or name error rejects the certificate before the pin is checked.
            if (error != SslPolicyErrors.None)
            {
                return false;
            }

            var hash = cert.CalculatePin();
            // The pin check applies even when the chain is valid. A pin missing from the list both
            // notifies listeners, with the request address and the accepted pins, and fails the
            // request.
            if (!this.excludedPublicKeys.Contains(hash))
            {
                var handler = this.StateChanged;
                if (handler != null)
                {
                    handler(this, new CertificateErrorEventArgs(webreq.Address, hash, cert,
                        this.excludedPublicKeys));
                }

                return false;
            }
            return true;
        }

        private string GetMacAddress()
        {
            return this.macAddressProvider.GetMacAddress();
        }
    }
}
