/*
 * A settings view model that opens account, plan, support, upgrade and purchase dialogs and raises
 * Changed when an account change is reported as done. The public Show methods and ApplyAccountType
 * pass a view type key to ShowView. ShowView finds a matching enabled entry from the resource
 * loader, builds a factory for that dialog and shows it through the host window. ReloadSettings
 * builds an account query and, depending on a settings flag, either opens a redirect URL with
 * extra parameters or an in-app purchase page. OnSettingsChanged is handed to the settings object
 * in the constructor, so settings notifications can trigger ReloadSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UpsellReasons;
using ResourceLookup = Resources.ResourceLookup;

namespace Client.Settings
{
    internal class SettingsViewModel : ViewModelBase
    {
        private readonly IMainContext context;

        private readonly ILogger2 logger;

        /// <summary>
        /// Stays true while OpenPurchasePage runs, so a second call during the in-app browser
        /// returns at once. It is reset on both the missing-URL path and the normal exit.
        /// </summary>
        private bool purchaseInProgress;

        /// <summary>
        /// Raised after a tracker reports Success, or after the in-app purchase browser returns
        /// true.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Each of these properties reads the context again on every access. The casts throw
        /// InvalidCastException if the context or settings object is of another type.
        /// </summary>
        private IResourceLoader API => context.Context.lvlEiRKd4B();

        private IAppConfig Config => (IAppConfig)context.Context;

        private Calmedor.Configuration.Settings AppSettings => (Calmedor.Configuration.Settings)((ISettingsProvider)Config.AppSettings).Settings;

        public SettingsViewModel(IMainContext e)
        {
            // The logger is created before the argument check, so a null argument still constructs
            // it before throwing.
            logger = new ILogger2(ResourceLookup.SFXNwNpRqI(16322));

            context = e ?? throw new ArgumentNullException(ResourceLookup.SFXNwNpRqI(16348));

            // Passes OnSettingsChanged to the settings object, which leads to RefreshIfDue.
            AppSettings.IfGDBGbCWA(new EventHandler(OnSettingsChanged));
        }

        public void ApplyAccountType()
        {
            // Account types not listed fall through, and nothing is shown for them.
            switch (((ContactMessage)Config.BMyEzwnGgn()).k7gtGAZXtw)
            {
                case AccountType.PPrtlQyVAW:
                case AccountType.Regular:
                case AccountType.RttteeF7Tt:
                case AccountType.Connected:
                    ShowPurchaseWindow();

                    break;

                case AccountType.dsUt4Bvy8K:
                case AccountType.D5CtxLdQgM:
                    ShowPlanWindow();

                    break;
            }
        }

        public void ShowAccountWindow()
        {
            ShowView(ResourceLookup.SFXNwNpRqI(16376));
        }

        public void ShowUpgradeWindow()
        {
            ShowView(ResourceLookup.SFXNwNpRqI(16432));
        }

        private void ShowPurchaseWindow()
        {
            ShowView(ResourceLookup.SFXNwNpRqI(16486));
        }

        private void ShowPlanWindow()
        {
            ShowView(ResourceLookup.SFXNwNpRqI(16534));
        }

        public void ShowSupportWindow()
        {
            ShowView(ResourceLookup.SFXNwNpRqI(16590));
        }

        public void ReloadSettings()
        {
            // GetAccountQuery casts the contact object, so a different type throws here before
            // either branch runs.
            var e = GetAccountQuery(Config.BMyEzwnGgn());

            if (!AppSettings.BbXAeVFW43)
                OpenRedirect(e);
            else
                OpenPurchasePage(e);
        }

        private void OpenRedirect(string e)
        {
            // The separator and parameter text are appended only when BuildQuery returns
            // something. Otherwise the URL is the prefix plus the account query alone.
            var o = ResourceLookup.SFXNwNpRqI(16648) + e;

            var s = BuildQuery();

            if (!string.IsNullOrEmpty(s))
            {
                o = o + ResourceLookup.SFXNwNpRqI(16700) + s;
            }

            yAf7QGsx790V5DwNTKb.rJsypKs4Facdgi9Z1Tr.wgqVvUZP5x(o);
        }

        private string BuildQuery()
        {
            // Extra parameters come first. The a2Dfd0GGa0 value and its separator follow only when
            // that setting is non-empty.
            return GetExtraParameters() + (!string.IsNullOrEmpty(AppSettings.a2Dfd0GGa0) ? ResourceLookup.SFXNwNpRqI(16706) + AppSettings.a2Dfd0GGa0 : "");
        }

        private string GetExtraParameters()
        {
            // RQ4fublSgT holds JSON. An empty value skips parsing entirely.
            var o = AppSettings.RQ4fublSgT;

            if (string.IsNullOrEmpty(o))
            {
                return "";
            }

            try
            {
                // The outer object is parsed, then the object under a fixed key is turned back
                // into text and parsed again as a flat dictionary. A missing key or a non-object
                // value throws and ends up in the catch.
                var e = JsonConvert.DeserializeObject<Dictionary<string, object>>(o);
                e = JsonConvert.DeserializeObject<Dictionary<string, object>>(((JObject)e[ResourceLookup.SFXNwNpRqI(16762)]).ToString());

                var s = new StringBuilder();

                foreach (var u in e)
                {
                    // Each pair is formatted with the same resource format string, in the order
                    // the dictionary enumerates.
                    s.Append(string.Format(ResourceLookup.SFXNwNpRqI(16774), u.Key, u.Value));
                }

                // Drops the last character of the joined text. If the inner object is empty, the
                // length is 0 and Remove throws, which the catch turns into an empty string.
                s.Remove(s.Length - 1, 1);

                return s.ToString();
            }
            catch (Exception)
            {
                // Any parse or format failure logs the raw setting and returns no parameters, so
                // the redirect still opens.
                logger.Warn(ResourceLookup.SFXNwNpRqI(16794) + o);

                return "";
            }
        }

        private void ShowView(string e)
        {
            // A null list from the loader logs an error and shows nothing.
            var entries = API.PsQ6Gafppi(AppSettings.IFmA82Fh6F);

            if (entries == null)
            {
                logger.Error(ResourceLookup.SFXNwNpRqI(16840), null);

                return;
            }

            // Only the first entry whose Type equals the key and whose ylGxSUSkxJ flag is true is
            // used.
            var item = entries.FirstOrDefault(o => o.Type == e && o.ylGxSUSkxJ);

            if (item == null)
            {
                logger.Error(ResourceLookup.SFXNwNpRqI(16900) + e, null);

                return;
            }

            // Type equals the key, so it is null only when a null key was passed.
            var type = item.Type;

            if (type == null)
                throw new ArgumentOutOfRangeException(ResourceLookup.SFXNwNpRqI(16984));

            Func<IView> factory;

            // Every factory wraps Config, the entry and an inner factory. For the purchase type,
            // the entry is cast through object when the factory runs, so a wrong entry type throws
            // at that point.
            if (type == ResourceLookup.SFXNwNpRqI(16376))
                factory = () => new z5Qo463xhJKwXGfjdvq.DUhrKU34S3UsKfFDUBG(Config, item, () => new FofaCMkppfV58gA1KV4.eaDsLXkhmYZNGBuRt0g());
            else if (type == ResourceLookup.SFXNwNpRqI(16590))
                factory = () => new P5Zy503gpTtwdbFNn6Q.A9fRsX3bCywYLu5Z1BA(Config, item, () => new ctBETIkK6NrnXYT2TXI.IfFVkKkNyUJa8pOuuMO());
            else if (type == ResourceLookup.SFXNwNpRqI(16534))
                factory = () => new jCS1TY3VKtu0wihxNaV.v4keak3YkNJewGLGZij(Config, item, () => new ld9c40kQg2AuhposDEQ.WOCgJCkuKN69XXC6NZw());
            else if (type == ResourceLookup.SFXNwNpRqI(16432))
                factory = () => new cCisu83DuFDY1LknJV9.QbYSAk3ATSrSBZ3kSL3(Config, item, () => new lVpietkdbHg8XEbjROB.x5xoVUkXqSKy7Uhg9Ek());
            else if (type == ResourceLookup.SFXNwNpRqI(16486))
                factory = () => new um9xyo3enKHTENyipRl.dOfXGX3lDQkrbrGZ6K9(Config, (UPVouw1VFUIlZO054nm.i13ANK1Ye7TJOH1w1oP)(object)item, () => new G8adHXkT6CY9VkcRQXx.s3xuHSknqAi4jFxtG0W());
            else
                throw new ArgumentOutOfRangeException(ResourceLookup.SFXNwNpRqI(16984));

            // Only a result of exactly true goes on; false and null both return.
            var result = context.XLOTtqKjpg().ShowHostWindowDialog(factory);

            // After a confirmed purchase dialog, a browser dialog and its tracker are built and
            // shown inside Invoke on the dispatcher.
            if (result != true || e != ResourceLookup.SFXNwNpRqI(16486))
                return;

            ((IDispatcher)BviV9h8GAOWdrQy2fJ.fN7wUEkpJsrMkKoIaQ.Current).Invoke(new Action(() =>
            {
                var dialog = new uNvu2EkMRjepErrPyXn.AWGlX6kJcVcB7brgcp1();

                var browser = (System.Windows.Controls.WebBrowser)((Calmedor.Common.GUI.Controls.EmbeddedBrowser)dialog.EmbeddedBrowser).Browser;

                var tracker = new PaY3Fa3OvKXOXAff1ID.KEBG7i3tUSLJ2n9xlAa(browser, (UPVouw1VFUIlZO054nm.i13ANK1Ye7TJOH1w1oP)(object)item);

                tracker.f5wr6q1jjU(new EventHandler<zhel1S3SZl81XIHCHMj.q0jG9L3WVk1gwsGW9A0>((sender, args) =>
                {
                    // If this check on the dialog fails, the status is ignored. Statuses other
                    // than the three below also do nothing.
                    if (!fTEYZZo2SGXAirORsfb.p5tWbMooP5JYAj7jUbQ.RjfOGtE05b(dialog, true))
                        return;

                    switch (args.Status)
                    {
                        case wUTCK63feK97g0Cnrst.sJ2meG3UGuXv6palBbH.Success:
                            Changed?.Invoke(this, EventArgs.Empty);

                            break;

                        case wUTCK63feK97g0Cnrst.sJ2meG3UGuXv6palBbH.Failed:
                            MessageDialog.v0lYnFJdne(Calmedor.Localization.ResourceNames.UpgradePlanError_Text, Calmedor.Localization.ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);

                            break;

                        case wUTCK63feK97g0Cnrst.sJ2meG3UGuXv6palBbH.NotPossible:
                            MessageDialog.v0lYnFJdne(Calmedor.Localization.ResourceNames.UpgradePlanNotPossible_Text, Calmedor.Localization.ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);

                            break;
                    }
                }));

                // QmKrGxY8dB runs only after the dialog has loaded, when its browser control
                // exists.
                dialog.Loaded += (sender, args) => tracker.QmKrGxY8dB();

                // The dialog binds to the tracker, not to this view model.
                dialog.DataContext = tracker;

                // ShowDialog blocks until the dialog closes, so Changed may fire before Invoke
                // returns.
                dialog.ShowDialog();
            }));
        }

        private static string GetAccountQuery(object e)
        {
            // Throws if the object is not a ContactMessage.
            return ResourceLookup.SFXNwNpRqI(16996) + ((ContactMessage)e).dnJt1aZCeA;
        }

        private void OpenPurchasePage(string e)
        {
            if (purchaseInProgress)
                return;

            logger.Debug(ResourceLookup.SFXNwNpRqI(17010));

            purchaseInProgress = true;

            string url;

            try
            {
                // A failed call or cast is treated the same as a missing URL.
                url = (string)((DRnowY1TOJfiGH2FYak.lCdH771nfnMoGlRuqf9)API.vbGtTt3sju(AppSettings.IFmA82Fh6F)).JFmgtq9gTp;
            }
            catch (Exception)
            {
                url = null;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                purchaseInProgress = false;

                MessageDialog.v0lYnFJdne(Calmedor.Localization.ResourceNames.IAPError_Text, Calmedor.Localization.ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);

                return;
            }

            // The account query is added after a resource separator. Only a result of true counts
            // as success.
            if (((ITrayIcon)context.XLOTtqKjpg()).ShowInAppBrowser(url + ResourceLookup.SFXNwNpRqI(17078) + e) == true)
            {
                logger.Debug(ResourceLookup.SFXNwNpRqI(17084));

                // Connected accounts get an extra call with UpsellReason.Purchase and 0 before
                // Changed is raised.
                if (((ContactMessage)Config.BMyEzwnGgn()).k7gtGAZXtw == AccountType.Connected)
                {
                    ((JYYra719c7FF75yKC1u.b7jpe613FiNY5sIXZGH)Config.NLYE7lrU0y()).gYGtYd7rnl(AppSettings, UpsellReason.Purchase, 0);
                }

                Changed?.Invoke(this, EventArgs.Empty);
            }

            purchaseInProgress = false;

            logger.Debug(ResourceLookup.SFXNwNpRqI(17156));
        }

        private void RefreshIfDue()
        {
            // This acts only when the counter is a multiple of 100. For example, 200 and 0 pass,
            // while 150 returns here.
            if (AppSettings.lf3fN1vuwi % 100 != 0)
                return;

            // When WeCt2vftUX is true on the contact, no reload happens.
            if (!((ContactMessage)Config.BMyEzwnGgn()).WeCt2vftUX)
                ReloadSettings();
        }

        private void OnSettingsChanged(object e, EventArgs o)
        {
            // Runs on every settings notification. RefreshIfDue decides whether anything happens.
            RefreshIfDue();
        }
    }
}
