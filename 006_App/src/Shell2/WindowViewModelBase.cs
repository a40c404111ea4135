/*
 * Base view model for shell windows that opens an upgrade checkout page and hosts dialogs through
 * the app context. OnPrimaryAction picks a checkout URL from the server upgrade settings. It then
 * asks GetSauState to turn the stored state JSON into a suffix, and appends that suffix behind a
 * resource string before opening the URL. The navigation service passed in supplies the logging
 * context to the base class and is exposed read-only.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Dialogs;
using App.Shell;
using Calmedor.GUI.Core;
using Core.Services;
using Calmedor.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shell2
{
    abstract class WindowViewModelBase : LoggedServiceBase
    {
        readonly INavigationService _baseWindowVM;


        public INavigationService BaseWindowVM => _baseWindowVM;

        /// <summary>
        /// The argument is dereferenced for the base call, so a null navigation service fails
        /// before the field is ever set.
        /// </summary>
        protected WindowViewModelBase(INavigationService baseWindowVM) : base(baseWindowVM.Context, nameof(WindowViewModelBase))
        {
            _baseWindowVM = baseWindowVM;
        }

        public void OnPrimaryAction()
        {
            var settings = GetAppContext().AppSettings.Settings.ServerDetails;
            string checkoutUrl = null;

            // The first non-null action wins, in the order Upgrade, UpgradeFromPaid, Extend; with
            // only Extend set, its CheckoutUrl is used.
            if (settings.UpgradeAction.Upgrade != null)
                checkoutUrl = settings.UpgradeAction.Upgrade.CheckoutUrl;
            else if (settings.UpgradeAction.UpgradeFromPaid != null)
                checkoutUrl = settings.UpgradeAction.UpgradeFromPaid.CheckoutUrl;
            else if (settings.UpgradeAction.Extend != null)
                checkoutUrl = settings.UpgradeAction.Extend.CheckoutUrl;

            // Either no action was set or the chosen one had a null URL; the error is logged and
            // nothing is opened.
            if (checkoutUrl == null)
            {
                GetLogger().Error((string)(ResourceLoader.StringResources.GetString(6294)), null);
                return;
            }

            var txSauState = GetSauState();
            // An empty state leaves the URL unchanged, with no resource text appended.
            if (!string.IsNullOrEmpty(txSauState))
                checkoutUrl = checkoutUrl + (string)(ResourceLoader.StringResources.GetString(6340)) + txSauState;

            SafeUrlOpener.TryOpenUrl(checkoutUrl);
        }

        private string GetSauState()
        {
            var sauState = ((Settings)GetAppContext().AppSettings.Settings).xSauState;
            if (string.IsNullOrEmpty(sauState))
                return "";
            try
            {
                // The stored JSON is parsed twice. The outer object is read as a dictionary, and
                // the value under a resource key must be a JSON object or the cast throws. That
                // object is then re-serialized and parsed into the flat dictionary whose pairs are
                // formatted below.
                Dictionary<string, object> sauStateDict =
                    JsonConvert.DeserializeObject<Dictionary<string, object>>(((JObject)JsonConvert
                        .DeserializeObject<Dictionary<string, object>>(sauState)[
                            (string)(ResourceLoader.StringResources.GetString(6346))]).ToString());

                StringBuilder res = new StringBuilder();
                foreach (var statePair in sauStateDict)
                    res.Append(string.Format((string)(ResourceLoader.StringResources.GetString(6358)), statePair.Key, statePair.Value));

                // Drops the final character of the joined pairs; with no pairs Length is 0, Remove
                // throws, and the catch returns an empty string.
                res.Remove(res.Length - 1, 1);
                return res.ToString();
            }
            catch (Exception)
            {
                // Any parse failure, missing key or failed cast is logged together with the raw
                // stored state and treated as no state.
                GetLogger().Warn((string)(ResourceLoader.StringResources.GetString(6378)) + sauState);
                return "";
            }
        }


        protected void ShowHostDialog(Func<DialogBase> wndFun)
        {
            // The factory itself is passed along with a resource title, rather than an already
            // built dialog.
            GetAppContext().GetWindowDialogs().ShowHostWindowDialog(wndFun, (string)(ResourceLoader.StringResources.GetString(6424)));
        }
    }
}
