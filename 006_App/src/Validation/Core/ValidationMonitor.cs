/*
 * Reports certificate validation failures from a set of event sources. Each failure resolves the
 * target host, queues a warning with the failure details for Sentry, then shows an error box and
 * ends the process. SubscribeValidators must be called after construction for any failure to be
 * handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using Diagnostics2;
using Calmedor.Common;
using Calmedor.Common.Sentry;
using Calmedor.ComLib;
using Calmedor.Localization;
using Validation.Model;

namespace Validation.Core
{
    internal class ValidationMonitor
    {
        private readonly AppHost _appHost;
        /// <summary>
        /// Event sources whose failures are handled; may be null or empty, in which case nothing is
        /// subscribed.
        /// </summary>
        private readonly IEventSourceViewModel[] _validators;
        private readonly object _syncRoot = new object();

        public ValidationMonitor(AppHost appHost, params IEventSourceViewModel[] validators)
        {
            _appHost = appHost;
            _validators = validators;
        }

        public void SubscribeValidators()
        {
            if (_validators == null || _validators.Length == 0)
                return;

            foreach (IEventSourceViewModel validator in _validators)
                validator.AddEventRaised(OnCertificateValidationFailed);
        }

        /// <summary>
        /// Handler shared by every subscribed source; it does not return normally, because it ends
        /// the process after the message box call.
        /// </summary>
        private void OnCertificateValidationFailed(object sender, CertificateEventArgs e)
        {
            string[] addresses;
            try
            {
                // Resolves the host to IP address strings for the report; any resolution error
                // leaves addresses null instead of aborting the report.
                addresses = Dns.GetHostAddresses(e.GetUri().Host).Select(address => address.ToString()).ToArray();
            }
            catch (Exception)
            {
                addresses = null;
            }

            SentryLogger logger = SentryLogger.Me;
            SentryMessage message = new SentryMessage
            {
                Level = LogLevel.Warning,
                Message = ResourceStrings.GetString(19064)
            };
            // Extra context: URI, resolved addresses, certificate info, the errors joined by a
            // separator, and details.
            message.Extra = new Dictionary<string, string>
            {
                { ResourceStrings.GetString(19128), e.GetUri().ToString() },
                { ResourceStrings.GetString(19138), addresses.StringJoin() },
                { ResourceStrings.GetString(19148), e.GetCertificateInfo() },
                { ResourceStrings.GetString(19158), string.Join(ResourceStrings.GetString(2772), e.GetErrors()) },
                { ResourceStrings.GetString(19170), e.GetDetails() }
            };
            logger.EnqueueSentryMessage(message);

            // Failures raised on several threads reach the dialog one at a time, and the first to
            // enter ends the process with exit code 0.
            lock (_syncRoot)
            {
                _appHost.GetDialogHost().ShowMessageBox(ResourceNames.App_APICertificateFailedText, ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Environment.Exit(0);
            }
        }
    }
}
