/*
 * Reacts to host events from validators by reporting an API certificate verification failure and
 * then ending the process. The constructor only stores the validators, so SubscribeValidators must
 * be called to pass HandleHostEvent to each one. When the handler runs, it resolves the event's
 * host to IP addresses, queues a Sentry error built from those addresses and the event arguments,
 * shows an error dialog and exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using ComLib;
using CqMf5w90ytJ1EpD0ud9;
using bRRiei9RnOE6gS5vJIH;
using oO5RRas6s6VDce3Yfha;
using Calmedor.Common;
using Calmedor.Common.Sentry;
using Calmedor.Localization;

namespace HostResolution
{
    class ValidationSubscriber
    {
        private readonly object validators;

        public ValidationSubscriber(params Validator[] validators)
        {
            this.validators = validators;
        }

        public void SubscribeValidators()
        {
            if (this.validators == null)
            {
                return;
            }
            // The field is typed object, so it is cast back to an array here. Null and empty both
            // leave nothing subscribed.
            if(((object[])this.validators).Length == 0)
            {
                return;
            }
            Validator[] validatorArray = (Validator[])this.validators;
            for (int i = 0; i < validatorArray.Length; i++)
            {
                validatorArray[i].boUEUUyM07(HandleHostEvent);
            }
        }

        private static void HandleHostEvent(object sender, HostEventArgs args)
        {
            string[] machineIps;
            try
            {
                machineIps = Dns.GetHostAddresses(((Uri)args.JFRmUgHP11()).Host)
                  .Select(address => address.ToString()).ToArray();
            }
            catch (Exception)
            {
                // A failed DNS lookup is not rethrown, so the Sentry report is still built, with
                // machineIps left null.
                machineIps = null;
            }
            SentryLogger.Me.EnqueueSentryMessage(new SentryMessage()
            {
                Level = LogLevel.Error,
                Message = "API Certificate verification failed!",
                Extra = new Dictionary<string, string>()
                {
                    {"errors", args.JFRmUgHP11().ToString()},
                    {"machine ips", machineIps.StringJoin()},
                    {"hostname", (string)args.psimAERKvg()},
                    {"payload", string.Join("", args.x8XmwpONZy())},
                    {"error", (string)args.wIrmyWM3kq()}
                }
            });
            MessageDialog.v0lYnFJdne(ResourceNames.App_APICertificateFailedText, ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // This runs only after the dialog call returns, and ends the process with exit code 0.
            Environment.Exit(0);
        }
    }
}
