/*
 * Checks the release feed for a newer application version. If a listener accepts the update, it
 * runs any prerequisite packages and then starts a separate launcher before ending the process.
 * CheckForUpdatesAsync runs CheckUpdate on a worker thread, which fetches release info through the
 * client session and compares versions. It then raises StatusChanged with a SessionEventArgs so a
 * subscriber can mark it handled. A handled event optionally saves the supplied settings and calls
 * UpdateGui, while an unhandled mandatory update only refreshes the app state. IsBusy and
 * UpdateAvailable track the check and announce changes through BusyChanged.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace AppUpdater
{
    using Calmedor.Common;
    using Calmedor.Common.Logging;
    using Configuration;
    using System.IO;
    using App.Branding;
    using App.Logging.Levels;
    using App.Updates;
    using App.Version;
    using Core.Services;
    using Releases;
    using ResourceLoader;
using Calmedor.GUI.Core;

    class UpdateChecker2 : LoggedServiceBase, IUpdateService
    {
        // Properties
        private IClientSession API { get => GetAppContext().GetClientSession(); }

        public UpdateChecker2(App.Navigation.Context.IClientServices appContext) : base(appContext, nameof(UpdateChecker2))
        {
        }

        bool updateAvailable;
        /// <summary>
        /// Changes raise BusyChanged, the same event IsBusy uses, and only when the new value
        /// differs from the stored one.
        /// </summary>
        public bool UpdateAvailable
        {
            get => updateAvailable;
            private set
            {
                if (value != updateAvailable)
                {
                    updateAvailable = value;
                    // The handler is copied to a local first so an unsubscribe between the null
                    // test and the call cannot leave a null delegate.
                    var eh = BusyChanged;
                    if (eh != null)
                    {
                        eh(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler BusyChanged;

        bool isBusy;
        public bool IsBusy
        {
            get => isBusy;
            private set
            {
                if (value != isBusy)
                {
                    isBusy = value;
                    BusyChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Carries the check result; subscribers accept the update by marking the args as handled,
        /// which CheckForUpdatesAsync reads back afterwards.
        /// </summary>
        public event EventHandler<SessionEventArgs> StatusChanged;

        // Methods
        public async Task CheckForUpdatesAsync(bool showMessageOnNoUpdate, AppSettings settings = null)
        {
            // Filled by CheckUpdate inside the worker lambda and only read after the await has
            // completed.
            ReleaseInfo releaseInfo = null;

            // Get the information
            var versionInfo = await Task.Run(() => CheckUpdate(out releaseInfo));

            // Set after the await, so this BusyChanged notification is raised in the caller's
            // context rather than on the worker thread.
            UpdateAvailable = versionInfo.UpdateAvailable;

            // When there's no update and we don't want to know about it, we're done
            if (versionInfo.UpdateAvailable || showMessageOnNoUpdate)
            {
                // Reached when an update exists or the caller asked to hear about "no update";
                // otherwise no event is raised at all.
                SessionEventArgs args = new SessionEventArgs(versionInfo);

                // trigger status event
                var eh = StatusChanged;
                if (eh != null)
                {
                    eh(this, args);
                }

                if (args.GetHandled())
                {
                    if (settings != null)
                    {
                        // The supplied settings are saved before UpdateGui runs, because a
                        // successful UpdateGui ends the process and nothing after it executes.
                        GetAppContext().AppSettings.Settings.CopyFrom(settings);
                        GetAppContext().AppSettings.Save();
                    }

                    // Start update process
                    UpdateGui(GetAppContext().AppSettings.Settings.Version, releaseInfo);
                }
                else if (versionInfo.IsMandatoryUpdate)
                {
                    // Runs only when the subscriber declined and the current version is
                    // deprecated.
                    GetAppContext().RefreshState();
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the BusyChanged handlers raised through IsBusy here run
        /// off the UI thread.
        /// </summary>
        private UpdateInfo CheckUpdate(out ReleaseInfo releaseInfo)
        {
            IsBusy = true;
            UpdateInfo versionInfo = new UpdateInfo();
            releaseInfo = null;

            try
            {
                releaseInfo = API.GetReleaseInfo();
                if (releaseInfo == null)
                {
                    // With no release info, the result keeps its defaults: no update, no new
                    // version and no change log.
                    return versionInfo;
                }

                // A malformed version string makes this constructor throw, which is logged as a
                // warning below and returns the partly filled result.
                Version newVersion = new Version(releaseInfo.Version);
                Version currentVersion = GetAppContext().Version;

                versionInfo.ChangeLogUrl = releaseInfo.ChangeLogUrl;
                versionInfo.NewVersion = newVersion;

                // Current version has no updates, we're most up to date we get
                if (currentVersion.CompareTo(newVersion) >= 0)
                {
                    return versionInfo;
                }

                // For example, current 1.2.0 against new 1.3.0 gives a negative CompareTo and
                // reaches here, while equal versions return above without the flag.
                versionInfo.UpdateAvailable = true;

                // The update is mandatory when the current version is deprecated
                if (releaseInfo.DeprecatedVersions != null && releaseInfo.DeprecatedVersions.Contains(currentVersion.ToString()))
                {
                    versionInfo.IsMandatoryUpdate = true;
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed; the caller still receives whatever fields
                // were set before the exception.
                GetLogger().Warn(StringResources.GetString(20450) + e.Message);
            }
            finally
            {
                // For a mandatory update IsBusy is left true, so the app stays busy after the
                // check returns.
                if (!versionInfo.IsMandatoryUpdate)
                    IsBusy = false;
            }

            return versionInfo;
        }

        /// <summary>
        /// Download and run the prerequisite packages, run the updater and close the app.
        /// </summary>
        void UpdateGui(string updaterParameter, ReleaseInfo v)
        {
            // On success this method never returns, because Environment.Exit ends the process at
            // the end of the try block.
            try
            {
                // The directory of the running assembly is passed to the prerequisite run and also
                // locates the launcher executable.
                var location = System.IO.Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                var dir = System.IO.Path.GetDirectoryName(location);

                if (v.UpdateFirst != null)
                {
                    // Try each source until one of them could be run
                    foreach (var url in v.UpdateFirst)
                    {
                        GetLogger().Debug(StringResources.GetString(20504) + url);
                        // GetTempFileName creates an empty file that the download then overwrites;
                        // the finally block below removes it on every attempt.
                        string ppm = System.IO.Path.GetTempFileName();

                        try
                        {
                            try
                            {
                                GetLogger().Debug(StringResources.GetString(20572));
                                using (System.Net.WebClient wc = new System.Net.WebClient())
                                    wc.DownloadFile(url, ppm);

                                GetLogger().Debug(StringResources.GetString(20644));

                                // The extraction folder sits next to the temp file and is wiped
                                // first, so files left by an earlier attempt are not mixed in.
                                var fname = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ppm), StringResources.GetString(20710));
                                if (System.IO.Directory.Exists(fname))
                                {
                                    System.IO.Directory.Delete(fname, true);
                                }
                                System.IO.Directory.CreateDirectory(fname);

                                GetLogger().Debug(StringResources.GetString(20728));

                                // An unpack failure throws into the catch below, which logs it and
                                // moves on to the next URL.
                                if (!Unpacker.Unpack(ppm, fname))
                                {
                                    throw new Exception(StringResources.GetString(20796));
                                }

                                GetLogger().Debug(StringResources.GetString(20872));

                                try
                                {
                                    GetLogger().Debug(StringResources.GetString(20934));

                                    var p = new System.Diagnostics.ProcessStartInfo(
                                        StringResources.GetString(20992),
                                        StringResources.GetString(14870) + fname + StringResources.GetString(21006) + dir + StringResources.GetString(21016))
                                    {
                                        Verb = StringResources.GetString(14876)
                                    };

                                    var proc = System.Diagnostics.Process.Start(p);
                                    // Process.Start may return null when no new process was
                                    // started; this is only logged.
                                    if (proc == null)
                                    {
                                        GetLogger().Error(StringResources.GetString(21128), null);
                                    }
                                    else if (!proc.WaitForExit(60000))
                                    {
                                        GetLogger().Error(StringResources.GetString(21084), null);
                                    }
                                    else
                                    {
                                        GetLogger().Debug(StringResources.GetString(21034) + proc.ExitCode);
                                    }
                                }
                                finally
                                {
                                    // The extraction folder is deleted whether or not the process
                                    // ran or finished.
                                    IOHelper.SafeDelete(fname);
                                }

                                // The loop stops after the first source that got as far as
                                // starting the process, whatever its exit code; an exception
                                // instead continues with the next URL.
                                break;
                            }
                            catch (Exception e)
                            {
                                GetLogger().Error(StringResources.GetString(21256), e);
                            }
                        }
                        finally
                        {
                            IOHelper.SafeDelete(ppm);
                        }
                    }
                }

                // The assembly path and the install and update lists are Base64-encoded, while the
                // version parameter, certificate fields and release version are appended as plain
                // text.
                var args = StringResources.GetString(21334) + EncodeToBase64(location) + StringResources.GetString(21342) + updaterParameter;
                if (v.CertIssuer != null)
                    args += StringResources.GetString(21352) + v.CertIssuer;
                if (v.CertSignee != null)
                    args += StringResources.GetString(21364) + v.CertSignee;
                if (v.Version != null)
                    args += StringResources.GetString(21376) + v.Version;
                if (v.Install != null && v.Install.Length > 0)
                    args += StringResources.GetString(21386) + EncodeToBase64(string.Join(StringResources.GetString(21396), v.Install));
                if (v.Update != null && v.Update.Length > 0)
                    args += StringResources.GetString(21402) + EncodeToBase64(string.Join(StringResources.GetString(21396), v.Update));

                // The launcher's file name comes from GlobalConfig and is resolved relative to the
                // assembly directory.
                var launcher = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = System.IO.Path.Combine(dir, Configuration.GlobalConfig.Get(StringResources.GetString(856))),
                    Arguments = args,
                    Verb = StringResources.GetString(14876)
                };

                System.Diagnostics.Process.Start(launcher);
                // Waits 3 seconds so the launcher has time to start before Exit(0) terminates this
                // process.
                System.Threading.Thread.Sleep(3000);

                System.Environment.Exit(0);
            }
            catch (Exception e)
            {
                // The working directory is attached to the exception data so that it appears
                // alongside the logged error.
                e.Data.Add(StringResources.GetString(21412), Environment.CurrentDirectory);
                GetLogger().Error(StringResources.GetString(21436), e);
            }
        }

        private static string EncodeToBase64(string value)
        {
            // Encoding.ASCII replaces any non-ASCII character with '?' before encoding, so a path
            // containing "é" cannot be recovered exactly from the result.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(value));
        }
    }
}
