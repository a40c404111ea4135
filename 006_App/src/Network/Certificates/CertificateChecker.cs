/*
 * Reacts to failed requests reported by a set of validators. AttachValidatorHandlers must be
 * called first, because the constructor only stores the validators. On a failure, the handler
 * resolves the host's IP addresses and queues a warning report that carries the addresses and
 * details taken from the event. It then shows an error box and terminates the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization = Calmedor.Localization.ResourceNames;

namespace Network.Certificates
{
    internal class CertificateChecker
    {
        private readonly br63YH4OJ4r6xDAOrFh.JPlmX14wkamITvMPODN _ui;
        private readonly WdxKggB3FsDjcvmojTr.Lu80UqBxGxBFDk4GxRg[] _validators;

        public CertificateChecker(br63YH4OJ4r6xDAOrFh.JPlmX14wkamITvMPODN e, params WdxKggB3FsDjcvmojTr.Lu80UqBxGxBFDk4GxRg[] validators)
        {
            _ui = e;
            _validators = validators;
        }

        public void AttachValidatorHandlers()
        {
            // An explicit null for the params array, or no validators at all, leaves nothing to
            // attach.
            if (_validators == null)
                return;

            if (_validators.Length == 0)
                return;

            foreach (var validator in _validators)
            {
                validator.L4mb6suEoh5(OnRestRequestFailed);
            }
        }

        private void OnRestRequestFailed(object sender, BceQ5LBk4T3lLYrxDrU.fSoQx6B5fB7fl9wCDv5 e)
        {
            // A DNS failure is caught and leaves the list null, so the report is still queued
            // without addresses.
            string[] iPv4AndIpv6Addresses;
            try
            {
                iPv4AndIpv6Addresses = System.Net.Dns.GetHostAddresses(e.BOYl9dQZOL().Host).Select(a => a.ToString()).ToArray();
            }
            catch (Exception)
            {
                iPv4AndIpv6Addresses = null;
            }

            Calmedor.Common.Sentry.SentryLogger.Me.EnqueueSentryMessage(new Calmedor.Common.Sentry.SentryMessage
            {
                Level = Calmedor.ComLib.LogLevel.Warn,
                Message = ResourceLoader.Resources.GetString(17570),
                Extra = new Dictionary<string, string>
                {
                    { "HttpStatus", e.BOYl9dQZOL().ToString() },
                    { "IPs", Calmedor.Common.CollectionExtensions.StringJoin(iPv4AndIpv6Addresses) },
                    { ResourceLoader.Resources.GetString(17654), e.kfMlCoiOKL() },
                    { ResourceLoader.Resources.GetString(17664), string.Join("; ", e.yXLl1Poe9S()) },
                    { ResourceLoader.Resources.GetString(17676), e.dualrIf6yZ() },
                }
            });

            _ui.ShowMessageBox(Localization.App_APICertificateFailedText, Localization.Common_Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            // Runs after the message box call returns and ends the process with exit code 0, so
            // nothing after the failed request continues.
            Environment.Exit(0);
        }
    }
}
