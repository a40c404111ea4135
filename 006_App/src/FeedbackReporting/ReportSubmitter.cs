/*
 * Sends user feedback and event reports as JSON over HTTPS and checks each server certificate
 * against a configured list of pins. SendReport posts a ReportRequest built from user input and
 * waits for the server's answer. QueueReport runs ProcessReport on a pool thread, which turns a
 * ReportKind into an ErrorReport tagged with the app version and MAC address. Both paths go
 * through PostRequest, which catches WebException and stores it in the returned ApiResponse.
 * ValidateServerCertificate accepts a certificate only when its chain has no policy errors and its
 * pin is listed, and otherwise notifies subscribed handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Contracts.Events;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Newtonsoft.Json;

namespace FeedbackReporting
{
    internal class ReportSubmitter : IReportService, IEventSubscriber
    {

        #region Fields

        /// <summary>
        /// Used only to read the MAC address tag for event reports.
        /// </summary>
        private readonly NetworkDevice hwid;

        private readonly ApplicationInfo appVersion;

        private readonly ILogger logger;

        /// <summary>
        /// Shared by every instance and applied to every request.
        /// </summary>
        private static readonly RequestCachePolicy cachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Default);

        /// <summary>
        /// Read from configuration once, in the constructor, and compared by exact string match
        /// against the pin computed for each server certificate.
        /// </summary>
        private readonly string[] trustedPins;

        /// <summary>
        /// Built once from three parts. Each request appends its own path to it, so the result must
        /// parse as an absolute URI.
        /// </summary>
        private readonly string bugEmailAddress;
        #endregion

        #region Events

        /// <summary>
        /// Raised only for certificates whose chain is valid but whose pin is not listed. Outside
        /// code reaches it through AddHandler and RemoveHandler.
        /// </summary>
        private event EventHandler<CertificateValidationEventArgs> UntrustedCertificate;

        public void AddHandler(EventHandler<CertificateValidationEventArgs> handler)
        {
            this.UntrustedCertificate += handler;
        }

        public void RemoveHandler(EventHandler<CertificateValidationEventArgs> handler)
        {
            this.UntrustedCertificate -= handler;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Both arguments are required, and null throws ArgumentNullException. Configuration is
        /// read only here, so later configuration changes do not reach an existing instance.
        /// </summary>
        public ReportSubmitter(NetworkDevice hwid, ApplicationInfo appVersion)
        {
            this.bugEmailAddress = ResourceLoader.GetString(15466) + Configuration.GlobalConfig.Get(ResourceLoader.GetString(23444)) + ResourceLoader.GetString(23478);
            this.appVersion = appVersion ?? throw new ArgumentNullException(ResourceLoader.GetString(23490));
            this.hwid = hwid ?? throw new ArgumentNullException(ResourceLoader.GetString(23524));
            this.logger = LoggerFactory.Get(ResourceLoader.GetString(23564));
            ((SentryLogger2)this.logger).LogToSentryOnNullLog = false;
            this.trustedPins = Configuration.GlobalConfig.Get<string[]>(ResourceLoader.GetString(23588));
        }

        #endregion

        #region Properties

        private string BugEmailAddress
        {
            get
            {
                return this.bugEmailAddress;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Blocks the caller for up to the 30000 ms timeout. An empty email is sent as null rather
        /// than as an empty string.
        /// </summary>
        public bool SendReport(string email, string message, string subject, IDictionary<string, string> file, string lastReconnectReason, string resourceId)
        {
            string value = JsonConvert.SerializeObject(new ReportRequest()
            {
                Email = (string.IsNullOrEmpty(email) ? null : email),
                Message = message,
                Title = subject,
                Attachments = file,
                ResourceId = resourceId,
                LastReconnectReason = lastReconnectReason
            });
            ApiResponse<ReportResponse> response = this.PostRequest<ReportResponse>(this.BugEmailAddress + ResourceLoader.GetString(23622), ResourceLoader.GetString(23662), value, 30000);
            // Returns true only when a parsed response reports Success. A network error or a
            // missing or unparsable body leaves the data null, which yields false.
            return response.GetData()?.Success ?? false;
        }

        /// <summary>
        /// Returns at once, so the caller never sees the outcome or any exception thrown inside the
        /// task. The delay is in milliseconds: 5000 blocks the pool thread for five seconds before
        /// sending, and zero or a negative value sends immediately.
        /// </summary>
        public void QueueReport(Settings settings, ReportKind source, int sendReportDelay = 0)
        {
            Task.Run(delegate
            {
                if (sendReportDelay > 0)
                {
                    Thread.Sleep(sendReportDelay);
                }
                this.ProcessReport(settings, source);
            });
        }

        /// <summary>
        /// Sends nothing unless the credentials hold a non-blank UUID. When one is present, it
        /// becomes the report's name.
        /// </summary>
        public void ProcessReport(Settings settings, ReportKind source)
        {
            string text = settings.Credentials.Uuid;
            if (!string.IsNullOrWhiteSpace(text))
            {
                this.SendBugReportInternal(source, text);
            }
        }

        #endregion

        #region Implementation

        private void SendBugReportInternal(ReportKind source, string subject)
        {
            ErrorReport report = new ErrorReport();
            report.Name = subject;
            report.Source = ResourceLoader.GetString(23680);
            report.Tags = new Dictionary<string, string>();
            report.Tags.Add(ResourceLoader.GetString(23698), this.appVersion.Version.ToString());
            // A failure while reading the MAC address becomes a null tag value, so the report is
            // still sent.
            string macAddress = Try.Catch<string>(() => this.hwid.GetMacAddress(), null);
            report.Tags.Add(ResourceLoader.GetString(23716), macAddress);
            switch (source)
            {
                case ReportKind.FreeTrialActivation:
                    report.Message = ResourceLoader.GetString(23740);
                    break;
                case ReportKind.FirstVpnConnection:
                    report.Message = ResourceLoader.GetString(23750);
                    break;
                case ReportKind.BandwidthLimitReached:
                    report.Message = ResourceLoader.GetString(23772);
                    break;
                case ReportKind.Purchase:
                    report.Message = ResourceLoader.GetString(23794);
                    break;
                case ReportKind.Uninstall:
                    report.Message = ResourceLoader.GetString(23814);
                    break;
                // Kinds without their own message fall back to the enum member's name.
                default:
                    report.Message = source.ToString();
                    break;
            }
            string value = JsonConvert.SerializeObject(report);
            // The response is discarded, so failures show up only in PostRequest's logging.
            this.PostRequest<object>(this.BugEmailAddress + ResourceLoader.GetString(23836), ResourceLoader.GetString(23850), value, 30000);
        }

        /// <summary>
        /// The method argument only names the sub-logger and appears in log text; the HTTP verb
        /// comes from a fixed resource. Both callers pass 30000 in place of the 6000 ms default.
        /// The Uri is built outside the try, so a malformed address throws to the caller.
        /// </summary>
        private ApiResponse<T> PostRequest<T>(string address, string method, string strData = null, int timeOut = 6000)
        {
            ApiResponse<T> response = new ApiResponse<T>();
            Uri requestUri = new Uri(address);
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
                httpWebRequest.CachePolicy = cachePolicy;
                httpWebRequest.Method = ResourceLoader.GetString(21470);
                httpWebRequest.ContentType = ResourceLoader.GetString(22960);
                string agentVersion = this.appVersion.Version?.ToString();
                httpWebRequest.UserAgent = Configuration.GlobalConfig.Get(ResourceLoader.GetString(22996)) + ResourceLoader.GetString(2306) + agentVersion + ResourceLoader.GetString(2306) + Environment.OSVersion.Version?.ToString();
                httpWebRequest.KeepAlive = false;
                // Set on each request, so these requests use the pin check below.
                httpWebRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.ValidateServerCertificate);
                httpWebRequest.Timeout = timeOut;
                if (strData != null)
                {
                    // The body is encoded as UTF-8, so non-ASCII characters in the serialized
                    // JSON are sent intact.
                    byte[] bytes = Encoding.UTF8.GetBytes(strData);
                    using (Stream requestStream = httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                }
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    response.SetData(ApiResponse<T>.Parse(httpWebResponse, () => this.logger.GetSubLogger(method)));
                    response.SetStatusCode(new HttpStatusCode?(httpWebResponse.StatusCode));
                }
                // For reference types this means parsing produced nothing. The warning is logged,
                // but the response is still returned.
                if (EqualityComparer<T>.Default.Equals(response.GetData(), default(T)))
                {
                    this.logger.Warn(ResourceLoader.GetString(23040) + method);
                }
            }
            catch (WebException webError)
            {
                response.SetError(webError);
                // Stays null when no HTTP response arrived, for example on a timeout or a failed
                // connection.
                response.SetStatusCode((webError.Response as HttpWebResponse)?.StatusCode);
                if (!string.IsNullOrEmpty(method))
                {
                    // Wrapped so that a missing response or a failed read yields null instead of
                    // throwing from inside the catch block.
                    string errorBody = Try.Catch<string>(() =>
                    {
                        using (StreamReader reader = new StreamReader(webError.Response.GetResponseStream()))
                        {
                            return reader.ReadToEnd();
                        }
                    }, null);
                    this.logger.Debug(ResourceLoader.GetString(23114) + method + ResourceLoader.GetString(19184) + webError.Message + ResourceLoader.GetString(23154) + errorBody);
                }
            }
            return response;
        }

        /// <summary>
        /// Policy errors are checked first, so even a pinned certificate with an invalid chain is
        /// rejected. Handlers are only informed: the result for an unlisted pin is false whatever
        /// they do.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The cast supplies the request address for the event arguments.
            HttpWebRequest request = (HttpWebRequest)sender;
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                return false;
            }
            string pin = X509CertificateExtensions.CalculatePin(certificate);
            if (this.trustedPins.Contains(pin))
            {
                return true;
            }
            EventHandler<CertificateValidationEventArgs> handler = this.UntrustedCertificate;
            if (handler != null)
            {
                handler(this, new CertificateValidationEventArgs(request.Address, pin, certificate, this.trustedPins));
            }
            return false;
        }

        #endregion
    }
}
