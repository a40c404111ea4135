/*
 * Decides whether the machine has internet connectivity and reports it through
 * IFirewallStatus.IsFirewallActive. It first asks the COM network list object, then calls
 * wininet's connected-state function, and finally probes a list of HTTP endpoints one by one until
 * any of them answers as expected. The endpoint list is built once in the static constructor from
 * fixed entries plus two configured URL arrays, and all instances share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using App.Firewall;
using Configuration;
using Calmedor.Common;
using Calmedor.Common.Logging;
using NETWORKLIST;

namespace ConnectionMonitoring
{
    internal class ConnectionMonitor : IFirewallStatus
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Probe targets in the order CheckUrls tries them. The static constructor fills the list
        /// once and nothing changes it afterward.
        /// </summary>
        private static readonly IEnumerable<EndpointInfo> Urls;

        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState", SetLastError = true)]
        private static extern bool InternetGetConnectedState(out int flags, int reserved);

        static ConnectionMonitor()
        {
            var urls = new List<EndpointInfo>
            {
                new EndpointInfo("https://www.calmedor/connectivity/nla/generate_204", "gstatic", true, null),
                new EndpointInfo("http://g.cn/generate_204", "EXPECTED_CONTENT", false, null),
                new EndpointInfo("http://captive.apple.com/hotspot-detect.html", null, false, 204),
                new EndpointInfo("http://www.apple.com/library/test/success.html", null, false, 204),
                new EndpointInfo(string.Concat("http://www.msftconnecttest.com/", GlobalConfig.Get("REST.API.3"), "REST.API.4"), null, false, 204)
            };
            // Configured URLs go after the fixed entries and only need a 200 status, with no
            // content check.
            urls.AddRange(GlobalConfig.Get<string[]>("VPNSTATUSMONITOR.URLS").Select(url => new EndpointInfo(url, null, false, 200)));
            urls.AddRange(GlobalConfig.Get<string[]>("VPNSTATUSMONITOR.URLS2").Select(url => new EndpointInfo(url, null, false, 200)));
            Urls = urls;
        }

        public ConnectionMonitor()
        {
            _logger = LoggerFactory.Get("ConnectionMonitor");
        }

        public bool IsFirewallActive()
        {
            try
            {
                // If creating or querying the COM object throws, the error is logged and control
                // falls through to CheckUrls instead of returning false.
                var mgr = (INetworkListManager) Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("{DCB00C01-570F-4A9B-8D69-199FDBA5723B}")));
                if (mgr.IsConnectedToInternet)
                    return true;
            }
            catch (Exception ex)
            {
                _logger.Error("NetManager.NetworkListManager", ex);
            }

            return CheckUrls();
        }

        private bool CheckUrls()
        {
            // Try.Catch is given false as its fallback value. A true result from the native call
            // skips all HTTP probes.
            if (Try.Catch<bool>(() => InternetGetConnectedState(out _, 0), false))
                return true;

            // Endpoints are tried in list order, and the first one that passes returns true. An
            // exception from one endpoint, such as a timeout, a DNS failure or the WebException
            // GetResponse throws for an error status, is swallowed and the next endpoint is tried.
            foreach (var urlConfig in Urls)
            {
                HttpWebResponse resp = null;
                try
                {
                    var req = (HttpWebRequest) WebRequest.Create(urlConfig.GetUrl());
                    req.UserAgent = "Calmedor VPN Application";
                    req.Timeout = 10000;
                    resp = (HttpWebResponse) req.GetResponse();
                    var result = true;
                    var code = urlConfig.GetExpectedStatus();
                    // When an expected status is set, for example 204, a 200 reply fails here and
                    // the body is never read.
                    if (code.HasValue)
                    {
                        var statusCode = resp.StatusCode;
                        result = (int) statusCode == code.Value;
                    }

                    if (result && urlConfig.GetExpectedContent() != null)
                    {
                        using (var reader = new StreamReader(resp.GetResponseStream()))
                        {
                            var str = reader.ReadToEnd();
                            // An exact match compares the whole body. Otherwise the expected text
                            // only has to appear somewhere in it, so the body "xgstaticx" passes a
                            // containment check for "gstatic".
                            if (urlConfig.IsRequireMatch())
                                result = str == urlConfig.GetExpectedContent();
                            else
                                result = str.Contains(urlConfig.GetExpectedContent());
                        }
                    }

                    if (result)
                        return true;
                }
                catch
                {
                    // ignore
                }
                finally
                {
                    // The response is disposed whether the probe passed, failed or threw.
                    resp?.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Immutable description of one probe: its URL, optional expected body text, whether that
        /// text must equal the whole body, and an optional required status code.
        /// </summary>
        private class EndpointInfo
        {
            private readonly string _url;
            private readonly string _responseContent;
            private readonly bool _requireMatch;
            private readonly int? _httpCode;

            public EndpointInfo(string url, string responseContent = null, bool requireMatch = false, int? httpCode = null)
            {
                _url = url;
                _responseContent = responseContent;
                _requireMatch = requireMatch;
                _httpCode = httpCode;
            }

            public string GetUrl()
            {
                return _url;
            }

            public string GetExpectedContent()
            {
                return _responseContent;
            }

            public bool IsRequireMatch()
            {
                return _requireMatch;
            }

            public int? GetExpectedStatus()
            {
                return _httpCode;
            }
        }
    }
}
