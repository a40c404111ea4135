/*
 * Probes a configured server over HTTPS with certificate pinning and reads small text or integer
 * answers from it. IsReachable makes the first request and stores a cookie from a response header
 * in a shared container, which later calls such as Reconnect, Ping, Upstream and Downstream send
 * back, so they rely on IsReachable having succeeded first. Every request goes through
 * GetResponse, which wraps the reply in a disposable ResponseHolder and swallows WebException,
 * leaving the holder empty. CertificateValidation runs on each TLS handshake and raises
 * StateChanged when a leaf certificate that passed the chain checks is not in the pin list.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using App.Diagnostics;
using App.Events;
using Configuration;
using Calmedor.Common;

namespace PinnedCertificates
{
    internal class PinnedCertificateClient : IServerProbe, IStatusEventSource
    {
        /// <summary>
        /// Null until IsReachable succeeds; until then requests are sent without cookies.
        /// </summary>
        CookieContainer _cookies;

        public event EventHandler<CertificateErrorEventArgs> StateChanged;

        private readonly string _baseAddress;
        /// <summary>
        /// Hash string of the embedded pinned certificate, compared against a self-signed or
        /// untrusted root in CertificateValidation.
        /// </summary>
        private readonly string _infoServicePinnedCertificatePin;
        /// <summary>
        /// Leaf-certificate pins that are accepted; any other leaf is rejected even if its chain is
        /// fully trusted.
        /// </summary>
        private readonly string[] _infoServiceCertificatePinBypasses;

        public PinnedCertificateClient()
        {
            _baseAddress = GlobalConfig.Get(ResourceLoader.StringResources.GetString(26168));
            _infoServiceCertificatePinBypasses = GlobalConfig.Get<string[]>(ConstantConfigValues.InfoServiceCertificatePins);
            var certificate =
                new X509Certificate2(GlobalConfig.Get(ConstantConfigValues.InfoServicePinnedCertificate, Configuration.From.Embedded));
            _infoServicePinnedCertificatePin = certificate.GetCertHashString();
        }


        public string GetServerName()
        {
            return _baseAddress;
        }

        private string GetBaseAddressInternal()
        {
            // Full ping-service address, built by joining a resource prefix, the configured host
            // and the service path; each request appends its own operation path to it.
            return ResourceLoader.StringResources.GetString(16580) + _baseAddress + ConstantConfigValues.WcfPingServiceAddress;
        }

        public bool IsReachable()
        {
            using (var myWebResponse = GetResponse(GetBaseAddressInternal() + ResourceLoader.StringResources.GetString(26266)))
            {
                if (myWebResponse.Response == null)
                    return false;

                var assessment = myWebResponse.Response.Headers.Get(ConstantConfigValues.VpnAssessmentName);

                // A new container replaces any earlier one, so cookies from a previous session are
                // dropped.
                _cookies = new CookieContainer();
                _cookies.SetCookies(new Uri(GetBaseAddressInternal()), assessment);
                return true;
            }
        }
        public void Reconnect()
        {
            // The empty using statement disposes the response at once; the body is ignored and any
            // web failure is swallowed by GetResponse.
            using (GetResponse(GetBaseAddressInternal() + ConstantConfigValues.WcfPingGetCookie, _cookies)) ;
        }

        public void CancelConnection()
        {
            using (GetResponse(GetBaseAddressInternal() + ConstantConfigValues.WcfPingCancelConnection, _cookies)) ;
        }

        public void Ping()
        {
            using (GetResponse(GetBaseAddressInternal() + ConstantConfigValues.WcfPingAlive, _cookies)) ;
        }

        public int? Upstream()
        {
            // Yields null when the request failed or the body is not an integer.
            using (var response =
                GetResponse(GetBaseAddressInternal() + ConstantConfigValues.WcfPingMaximumUpstream, _cookies))
                return response.ReadValue();
        }

        public int? Downstream()
        {
            using (var response =
                GetResponse(GetBaseAddressInternal() + ConstantConfigValues.WcfPingMaximumDownstream, _cookies))
                return response.ReadValue();
        }

        public string GetCountryCode()
        {
            using (var response = GetResponse(GetBaseAddressInternal() + ConstantConfigValues.WcfPingGetIP, _cookies))
                return response.ReadAll();
        }

        /// <summary>
        /// Never throws WebException; on failure the returned holder has a null Response, which
        /// callers must handle.
        /// </summary>
        private ResponseHolder GetResponse(string absoluteUri, CookieContainer cookieContainer = null)
        {
            var wrapper = new ResponseHolder();
            var request = (HttpWebRequest)WebRequest.Create(new Uri(absoluteUri));
            if (cookieContainer != null)
            {
                request.CookieContainer = cookieContainer;
            }

            request.ServerCertificateValidationCallback = CertificateValidation;
            try
            {
                wrapper.SetResponse((HttpWebResponse)request.GetResponse());
            }
            catch (WebException ex)
            {
                // An error response is disposed so its connection is released before returning the
                // empty holder.
                ex.Response?.Dispose();
            }
            return wrapper;
        }

        private bool CertificateValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificateBase, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var request = (HttpWebRequest)sender;

            // This is an exact match, so chain errors combined with a name mismatch fall to the
            // branch below and are rejected.
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                var rootElement = chain.ChainElements[chain.ChainElements.Count - 1];
                // Accepts only a chain whose root is untrusted and has no other problem; for
                // example, UntrustedRoot together with RevocationStatusUnknown fails the second
                // test and is rejected.
                if (rootElement.ChainElementStatus.Any(x => x.Status.HasFlag(X509ChainStatusFlags.UntrustedRoot))
                    && chain.ChainStatus.All(x => (x.Status & ~X509ChainStatusFlags.UntrustedRoot) == X509ChainStatusFlags.NoError))
                {
                    // An untrusted root passes only if its hash equals the embedded pinned
                    // certificate's hash.
                    if (rootElement.Certificate.GetCertHashString() != _infoServicePinnedCertificatePin)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else if (sslPolicyErrors != SslPolicyErrors.None)
            {
                return false;
            }

            // Pin of the leaf certificate, checked against the list no matter how the chain checks
            // went.
            string pin = X509CertificateExtensions.CalculatePin(certificateBase);
            if (_infoServiceCertificatePinBypasses.Contains(pin))
            {
                return true;
            }

            // Listeners receive the request address, the rejected pin, the certificate and the
            // accepted pins.
            StateChanged?.Invoke(this, new CertificateErrorEventArgs(request.Address, pin, certificateBase, _infoServiceCertificatePinBypasses));
            return false;
        }

        private class ResponseHolder : IDisposable
        {
            private HttpWebResponse _myWebResponse;

            public HttpWebResponse Response => _myWebResponse;

            public void SetResponse(HttpWebResponse response)
            {
                _myWebResponse = response;
            }

            public int? ReadValue()
            {
                try
                {
                    using (var reader = new StreamReader((Response.GetResponseStreamSafe())))
                    {
                        // For example a body of "42" gives 42, while "abc" throws FormatException
                        // and the catch returns null.
                        return Convert.ToInt32((reader.ReadToEnd()));
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Returns null instead of throwing when there is no response or reading fails.
            /// </summary>
            public string ReadAll()
            {
                string answer = null;
                try
                {
                    using (var reader = new StreamReader((Response.GetResponseStreamSafe())))
                    {
                        answer = (reader.ReadToEnd());
                    }
                }
                catch (Exception)
                {
                    answer = null;
                }
                return answer;
            }



            /// <summary>
            /// Safe to call when no response was ever set.
            /// </summary>
            public void Dispose()
            {
                var resp = _myWebResponse;
                resp?.Dispose();
            }
        }
    }
}
