/*
 * Sends HTTP requests to a configured API and checks the server's TLS certificate against pinned
 * values read from configuration. Callers reach the server through SubmitValue and
 * RequestStatusCheck, which both go through GetRequestHttp and treat only a 200 status as success.
 * GetRequestHttp adds the AccessToken, if one is set, to the request body and picks GET or POST
 * from the body's size. Each TLS handshake runs ServerCertificateValidation, which records its
 * verdict in a flag that IsPinVerified reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Collections.Generic;
using Configuration;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Newtonsoft.Json;

namespace ServerAuthentication
{
	internal class AuthenticationClient
	{
		/// <summary>
		/// Owns at most one response, which stays null when the request failed, so callers can
		/// always dispose the wrapper and test its status.
		/// </summary>
		private class ResponseWrapper : IDisposable
		{
			private HttpWebResponse _webResponse;

			public HttpWebResponse GetResponse()
			{
				return _webResponse;
			}

			public void SetResponse(HttpWebResponse httpWebResponse)
			{
				_webResponse = httpWebResponse;
			}

			/// <summary>
			/// Any failure, including a body that is not an integer or a missing response, yields
			/// null rather than an exception.
			/// </summary>
			public int? ReadResponseAsInt()
			{
				try
				{
					using (StreamReader streamReader = new StreamReader(GetResponse().GetResponseStreamSafe()))
					{
						return Convert.ToInt32(streamReader.ReadToEnd());
					}
				}
				catch (Exception)
				{
					return null;
				}
			}

			public string ReadResponseText()
			{
				try
				{
					using (StreamReader streamReader = new StreamReader(GetResponse().GetResponseStreamSafe()))
					{
						string result = streamReader.ReadToEnd();
						return result;
					}
				}
				catch (Exception)
				{
					return null;
				}
			}

			/// <summary>
			/// The null-conditional lets a wrapper left without a response be disposed without
			/// error.
			/// </summary>
			public void Dispose()
			{
				var webResponse = GetResponse();
				webResponse?.Dispose();
			}
		}

		private readonly string _serverCertificateHash;
		private readonly string[] _whitelistedServerCertificatesHash;
		private readonly ILogger _logger;

		private readonly string _url;
		private readonly string _hostname;

		private string _accessToken;
		public string AccessToken
		{
			get { return _accessToken; }
			set { _accessToken = value; }
		}
		/// <summary>
		/// Written by every path of ServerCertificateValidation, so it holds the verdict of the
		/// most recent handshake only.
		/// </summary>
		private bool _isValidCertificateChain;

		public bool IsPinVerified()
		{
			return _isValidCertificateChain;
		}

		private void SetPinVerified(bool value)
		{
			_isValidCertificateChain = value;
		}

		public AuthenticationClient()
		{
			_logger = LoggerFactory.Get("UPDATE CLIENT");

			_url = GlobalConfig.Get("calmedor.api_url");
			_hostname = (string)GlobalConfig.Get("calmedor.hostname");

			_whitelistedServerCertificatesHash = GlobalConfig.Get<string[]>("calmedor.whitelisted_server_certs_hash");
			var embedded = new X509Certificate2(GlobalConfig.Get("calmedor.server_cert", From.File));
			_serverCertificateHash = embedded.GetCertHashString();
		}

		public string GetApiUrl()
		{
			return _url;
		}

		public string GetApiHost()
		{
			return _hostname;
		}

		/// <summary>
		/// With a configured base B, SubmitValue requests B/client/servers/contact.
		/// </summary>
		private string ApiUrl => string.Concat(GetApiUrl(), "/client");

		public bool SubmitValue(string clientIpAddress)
		{
			_logger.Debug("ContactIpAddress: " + clientIpAddress);
			const string endpoint = "/servers/contact";
			// The single entry makes the request a POST with the JSON body {"ipAddress": "..."}.
			Dictionary<string, string> data = new Dictionary<string, string>
			{
				["ipAddress"] = clientIpAddress,
			};
			using (ResponseWrapper httpResponse = GetRequestHttp($"{ApiUrl}{endpoint}", data))
			{
				var status = httpResponse?.GetResponse()?.StatusCode;
				const HttpStatusCode expectedStatus = HttpStatusCode.OK;
				bool success = status == expectedStatus;
				// A null status means GetRequestHttp caught a WebException and has already logged
				// it, so only a real non-200 status is logged here.
				if (!success)
				{
					if (status != null)
					{
						_logger.Warn("Unexpected status code: " + status.ToString());
					}
				}
				return success;
			}
		}

		public bool RequestStatusCheck()
		{
			_logger.Debug("CheckForUpdate");
			const string endpoint = "/me/updatecheck?clientVersion=3.8.1.0";
			// Without an AccessToken this is a GET with no body; with one it becomes a POST whose
			// body holds only the token.
			using (ResponseWrapper httpResponse = GetRequestHttp($"{ApiUrl}{endpoint}"))
			{
				var status = httpResponse?.GetResponse()?.StatusCode;
				const HttpStatusCode expectedStatus = HttpStatusCode.OK;
				bool success = status == expectedStatus;
				if (!success)
				{
					if (status != null)
					{
						_logger.Warn("Unexpected status code: " + status.ToString());
					}
				}
				return success;
			}
		}

		/// <summary>
		/// Never returns null: a request that fails with a WebException yields a wrapper with no
		/// response. Other exceptions are not caught and reach the caller.
		/// </summary>
		private ResponseWrapper GetRequestHttp(string url, Dictionary<string, string> data = null)
		{
			ResponseWrapper returnWebResponse = new ResponseWrapper();
			try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(url));
                request.ServerCertificateValidationCallback = ServerCertificateValidation;

                if (data == null)
                {
					data = new Dictionary<string, string>();
				}

                if (!string.IsNullOrEmpty(AccessToken))
                {
                    // The entry is added to the caller's own dictionary, not to a copy.
                    data.Add("AccessToken", AccessToken);
                }

                request.Host = GetApiHost();
                // The method follows from the body: an empty dictionary gives GET with no body,
                // and any entry gives POST with a JSON body.
                request.Method = data.Count == 0 ? "GET" : "POST";
                request.ContentType = "application/json";
                request.KeepAlive = false;
                // In milliseconds, so each request waits at most 15 seconds for a response.
                request.Timeout = 15000;
                request.UserAgent = $"{GlobalConfig.Get("calmedor.os")} " +
									$"{FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion} " +
									$"{Environment.OSVersion.Version}";

				if (data.Count > 0)
                {
                    var buffer = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                    using (System.IO.Stream stream = request.GetRequestStream())
						stream.Write(buffer, 0, buffer.Length);
                }
                // A non-success status makes this throw a WebException, so only successful
                // responses reach the wrapper.
                HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();

                returnWebResponse.SetResponse(httpResponse);
            }
            catch (WebException we)
            {
                // Closes the error response, if any, because it is not handed to the caller.
                we.Response?.Close();
				switch (we.Status)
                {
                    // For connection failures and timeouts only the message is logged, without the
                    // exception object.
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.Timeout:
                        _logger.Error(we.Message, null);
						break;
                    default:
                        _logger.Error("Cannot access calmedor", we);
                        break;
                }
            }
            return returnWebResponse;
		}

		/// <summary>
		/// Returning true accepts the server certificate, and every return also stores the result
		/// in the verified flag.
		/// </summary>
		private bool ServerCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
		{
			X509Certificate2 pinnedCertificate;

			// Without policy errors the pin of the used certificate must be whitelisted
			if (policyErrors == SslPolicyErrors.None)
			{
				bool pinFound = _whitelistedServerCertificatesHash.Contains(certificate.CalculatePin());
				SetPinVerified(pinFound);
				return pinFound;
			}

			// Only chain errors may be recovered
			if (policyErrors != SslPolicyErrors.RemoteCertificateChainErrors)
			{
				SetPinVerified(false);
				return false;
			}

			// Find a good chain
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			// Lets the chain end at a root the system does not trust, as long as the pinned
			// certificate added below completes it.
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
			chain.ChainPolicy.VerificationTime = DateTime.Now;
			pinnedCertificate = new X509Certificate2(GlobalConfig.Get("calmedor.server_cert", From.File));
			chain.ChainPolicy.ExtraStore.Add(pinnedCertificate);
			if (!chain.Build(new X509Certificate2(certificate)))
			{
				SetPinVerified(false);
				return false;
			}

			// The embedded server certificate must be part of the chain
			if (chain.ChainElements.Cast<X509ChainElement>().All(chainElement => chainElement.Certificate.Thumbprint != pinnedCertificate.Thumbprint))
			{
				SetPinVerified(false);
				return false;
			}

			// When the configured os is anything other than "windows", a chain holding the pinned
			// certificate is enough. On "windows" the certificate's pin must also be whitelisted,
			// as in the error-free case.
			bool groundFound = GlobalConfig.Get("calmedor.os").Equals("windows") == false ||
				_whitelistedServerCertificatesHash.Contains(certificate.CalculatePin());

			SetPinVerified(groundFound);

			return groundFound;
		}
	}
}
