/*
 * Opens the account's pricing page in the browser, or shows the pricing view inside the host's
 * dialog. LoadPricingInfo takes a plan URL from the account settings. It appends a query built by
 * GetUrlParameters from a JSON setting, then passes the URL to SafeUrlOpener. OpenUpgradeDialog
 * gives the host the GetPricingView factory, which wraps a new PricingContentControl around the
 * main window's view model. Settings, logger and dialog host are all reached through GetHost.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AccountApi;
using ResourceApi;
using UrlSafety;

namespace Pricing.Views
{
    internal abstract class PricingWindowBase : ServiceBase
    {
        readonly MainWindowViewModel _baseWindowVM;

        /// <summary>
        /// Base window's VM.
        /// </summary>
        public MainWindowViewModel BaseWindowVM
        {
            get { return _baseWindowVM; }
        }


        public void OpenUpgradeDialog()
        {
            this.ShowHostDialog(this.GetPricingView);
        }

        /// <summary>
        /// Opens the first plan URL found, in the order upgrade, paid upgrade, extend; with none of
        /// them set it only logs an error and opens nothing.
        /// </summary>
        public void LoadPricingInfo()
        {
            AccountInfo accountInfo = GetHost().AppSettings.Settings.Account;
            string url = null;
            if (accountInfo.Plans.UpgradePlan != null)
            {
                url = accountInfo.Plans.UpgradePlan.Url;
            }
            else if (accountInfo.Plans.PaidUpgradePlan != null)
            {
                url = accountInfo.Plans.PaidUpgradePlan.Url;
            }
            else if (accountInfo.Plans.ExtendPlan != null)
            {
                url = accountInfo.Plans.ExtendPlan.Url;
            }

            if (url == null)
            {
                GetLogger().Error(StringResources.GetString(5788), null);
                return;
            }

            // The separator and parameters are added only when the parameter text is non-empty, so
            // a missing or unreadable JSON setting still opens the bare plan URL.
            string parameters = GetUrlParameters();
            if (!string.IsNullOrEmpty(parameters))
            {
                url = string.Concat(url, StringResources.GetString(5834), parameters);
            }
            SafeUrlOpener.OpenUrlSafely(url);
        }

        /// <summary>
        /// Returns the joined query text, or an empty string when the setting is empty or any step
        /// below throws, after logging a warning with the raw JSON.
        /// </summary>
        private string GetUrlParameters()
        {
            string json = GetHost().AppSettings.Settings.UrlParametersJson;
            if (string.IsNullOrEmpty(json))
            {
                return "";
            }

            string text;
            try
            {
                // Reads the JSON as a dictionary and takes the entry under a resource key, which
                // must be a JSON object. A missing key or a non-object value throws into the catch
                // below.
                Dictionary<string, object> parameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                    ((JObject)JsonConvert.DeserializeObject<Dictionary<string, object>>(json)[StringResources.GetString(5840)]).ToString());
                StringBuilder builder = new StringBuilder();
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    builder.Append(string.Format(StringResources.GetString(5852), parameter.Key, parameter.Value));
                }
                // Drops the last character of the joined pairs; with an empty object the start
                // index is -1, so this throws and the method returns an empty string.
                builder.Remove(builder.Length - 1, 1);
                text = builder.ToString();
            }
            catch (Exception)
            {
                GetLogger().Warn(string.Concat(StringResources.GetString(5872), json));
                text = "";
            }
            return text;
        }

        protected void ShowHostDialog(Func<DialogContent> subWindowView)
        {
            GetHost().GetDialogHost().ShowHostWindowDialog(subWindowView, StringResources.GetString(5918));
        }

        private DialogContent GetPricingView()
        {
            return new DelegatingWindowContent(BaseWindowVM, () => new PricingContentControl());
        }
    }
}
