/*
 * Runs as a Windows service that starts a ServiceHostManager engine and does two jobs on
 * background tasks. On start it waits for an active user session, then restores configuration
 * backups. After a resume from suspend it launches UserAgent.exe in the active user's session, but
 * only for a user listed in the state registry whose profile folder exists. The engine is created
 * in the constructor, started in OnStart, stopped in OnStop and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common;
using ServiceEngine;

namespace WindowsServiceHost
{
    class HostService : ServiceBase
    {
        /// <summary>
        /// Static, so it is shared by every instance and by the background tasks below.
        /// </summary>
        private static readonly Logger logger = new Logger("ServiceLog", "Service");

        private ServiceHostManager engine;

        private Container components;

        public HostService()
        {
            InitializeComponent();
            // Without this flag the service control manager does not deliver power events, so
            // OnPowerEvent and the resume handling would never run.
            CanHandlePowerEvent = true;
            engine = new ServiceHostManager();
        }

        protected override void OnStart(string[] args)
        {
            engine.Start();
            // The wait runs on a task so OnStart returns without blocking on a user logon. The
            // loop has no timeout, so backups are restored only once a valid token appears.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(500);
                SessionToken token;
                while (true)
                {
                    // After the first 500 ms, the active session is polled every 100 ms.
                    Thread.Sleep(100);
                    token = UserSessions.GetActiveUserToken();
                    if (!token.IsInvalidToken())
                        break;
                }

                // The token only shows that a session exists and is released before the restore
                // begins.
                using (token)
                {
                    try
                    {
                        NativeMethods.CloseHandle(token.GetHandle());
                    }
                    catch (Exception ex)
                    {
                        logger.Exception(ex, "Failed to release the user token", true);
                    }
                }

                logger.Info("Restoring configuration backups");
                // Failures are logged and not rethrown, since nothing awaits this task.
                try
                {
                    vpnlib.Configuration.RestorBackups();
                }
                catch (Exception ex)
                {
                    logger.Exception(ex, "Failed to restore configuration backups", true);
                }
            });
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            logger.Debug("Power event: {0}", powerStatus);
            // Only ResumeSuspend starts work; other statuses are only logged.
            if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // The user list is read once after the 4 s delay, so users added to the
                        // registry while the loop runs are not seen.
                        Thread.Sleep(4000);
                        List<UserEntry> users = StateRegistry.GetCurrent().Users;
                        string agentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserAgent");
                        // Leaves when the user is not registered, the profile folder is missing,
                        // or RunAsUser returns a positive value. Zero or less retries after 500 ms
                        // with a fresh token.
                        while (true)
                        {
                            using (SessionToken token = UserSessions.GetActiveUserToken())
                            {
                                if (token.IsInvalidToken())
                                {
                                    Thread.Sleep(500);
                                    continue;
                                }

                                string username;
                                try
                                {
                                    // If the identity lookup throws, the loop tries again after
                                    // 300 ms with a new token instead of giving up.
                                    using (WindowsIdentity identity = new WindowsIdentity(token.GetHandle()))
                                    {
                                        username = identity.Name;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Exception(ex, "Failed to get the user identity", false);
                                    Thread.Sleep(300);
                                    continue;
                                }

                                // The names are matched with ==, which is an exact, case-sensitive
                                // comparison.
                                UserEntry entry = users.FirstOrDefault(u => u.UserName == username);
                                if (entry == null || !Directory.Exists(entry.ProfilePath))
                                    break;

                                if (UserSessions.RunAsUser(agentDirectory + "\\UserAgent.exe", token) > 0)
                                    break;

                                Thread.Sleep(500);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Exception(ex, "Failed to start the user agent after resume", true);
                    }
                });
            }

            // The result of the base method is returned even when a resume task was started.
            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnStop()
        {
            engine.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Setting the field to null makes a second Dispose call skip the engine.
                if (engine != null)
                {
                    engine.Dispose();
                    engine = null;
                }

                if (components != null)
                    components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "VpnService";
        }
    }
}
