using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.ConnectionLog;
using App.LogEvents;
using App.Navigation.Context;
using Calmedor.ComLib;
using Calmedor.Common;
using Events;
using Resources;

namespace Calmedor.ViewModels.Settings
{
    /// <summary>
    /// The Support tab's connection log: the service's log file (in the app data folder the service is
    /// given) from the line that opened this logging session, named by its id, or its last ten lines when
    /// that line is not there; then each entry the service's log channel (ServiceConnector's ".Log") sends,
    /// as it comes. A line goes out as OnAddLine's label; IsEnabled tells a line that came live.
    /// </summary>
    internal class ConnectionLogVM : ILogSession
    {
        private readonly IClientServices services;
        private ILogSource followed;

        public ConnectionLogVM(IClientServices services)
        {
            this.services = services;
        }

        public event EventHandler<ValueChangedEventArgs> OnAddLine;

        /// <summary>
        /// Reads the file on a pool thread, then follows the log channel that is open.
        /// </summary>
        public Task EnableLogOutputAsync()
        {
            return Task.Run(() =>
            {
                string session = services.ServiceInterface.GetLogFolder();
                var lastLines = new FixedSizedQueue<string>(10);
                bool inSession = false;
                string path = Path.Combine(services.GetAppDataFolder(), ResourceLookup.GetString(2616));
                // Without the service's log file only the live entries show.
                if (File.Exists(path))
                {
                    using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                        {
                            inSession = inSession || line.Contains(session);
                            if (inSession)
                                AddLine(line, false);
                            lastLines.Enqueue(line);
                        }
                    }
                }

                if (!inSession)
                {
                    foreach (string line in lastLines)
                        AddLine(line, false);
                }

                followed = services.ServiceInterface.Log;
                followed.LogEntryAdded += OnLogEntryAdded;
            });
        }

        public void DisableLogOutput()
        {
            if (followed != null)
                followed.LogEntryAdded -= OnLogEntryAdded;
        }

        /// <summary>
        /// The service connector takes a new session id and logs it; what is logged after that line shows.
        /// </summary>
        public void StartNewLoggingSession()
        {
            services.ServiceInterface.StartNewLoggingSession();
        }

        /// <summary>
        /// The session's own line, already read from the file, is left out.
        /// </summary>
        private void OnLogEntryAdded(object sender, LogEntry[] entries)
        {
            string session = services.ServiceInterface.GetLogFolder();
            foreach (LogEntry entry in entries.Where(e => !e.Message.Contains(session)))
                AddLine(entry.ToString(), true);
        }

        private void AddLine(string line, bool live)
        {
            OnAddLine?.Invoke(this, new ValueChangedEventArgs(line, live));
        }
    }
}
