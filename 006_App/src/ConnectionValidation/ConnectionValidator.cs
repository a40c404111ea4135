/*
 * Turns a certificate validation failure reported by any of the given status sources into an error
 * report, then ends the process. SubscribeValidators must be called before any handler is
 * attached. Each failure resolves the host's addresses, queues a message with the certificate
 * details, shows an error dialog and exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using App.Events;
using App.Navigation.Context;
using Calmedor.Common;
using Calmedor.Common.Sentry;
using Calmedor.ComLib;
using Calmedor.Localization;

namespace ConnectionValidation
{
	class ConnectionValidator
	{
		readonly object _errorLocker = new object();
		readonly IClientServices _clientServices;
		readonly IStatusEventSource[] _validators;

		public ConnectionValidator(IClientServices clientServices, params IStatusEventSource[] validators)
		{
			this._clientServices = clientServices;
			this._validators = validators;
		}

		public void SubscribeValidators()
		{
			// A null or empty validator list leaves nothing subscribed, so failures are not
			// handled here.
			if (_validators == null || _validators.Length == 0)
				return;

			for (int i = 0; i < this._validators.Length; i++)
				this._validators[i].StateChanged += OnValidationError;
		}

		void OnValidationError(object sender, CertificateErrorEventArgs e)
		{
			string[] ipAddresses;
			try
			{
				// A failed DNS lookup is swallowed so the report is still sent, with null
				// addresses.
				ipAddresses = System.Net.Dns.GetHostAddresses(e.GetEndpoint().Host).Select(a => a.ToString()).ToArray();
			}
			catch (Exception)
			{
				ipAddresses = null;
			}

			var sentryMessage = new SentryMessage
			{
				Level = LogLevel.Error,
				Message = "Certificate validation failed.",
				Extra = new Dictionary<string, string>
				{
					{"Host", e.GetEndpoint().ToString()},
					{"IPAddresses", ipAddresses.StringJoin()},
					{"FailingCertificate", e.GetCertificatePin()},
					{"Chain", String.Join(", ", e.GetErrors())},
					{"_Template:Minified", e.GetCertificateDetails()}
				}
			};

			SentryLogger.Me.EnqueueSentryMessage(sentryMessage);

			// Only one thread at a time can show the dialog, and Exit ends the process while the
			// lock is held, so failures from other threads wait here instead of showing a second
			// dialog.
			lock (_errorLocker)
			{
				_clientServices.GetWindowDialogs().ShowMessageBox(ResourceNames.App_APICertificateFailedText, ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				Environment.Exit(0);
			}
		}
	}
}
