using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Calmedor.Common;

using ComLib;
using ConfigurationAccess;
using Resources;

namespace Calmedor.Views.Settings.Support {
    /// <summary>
    /// Interaction logic for ConnectionLog.xaml
    /// </summary>
    public partial class ConnectionLog: UserControl, IAppPage {
        private readonly LogSource m_Log;

        public ConnectionLog() {
            m_Log = AppEnvironment.GetInstance().ServiceInterface;

            InitializeComponent();

            Loaded += (e, o) => {
                Log.Focus();
                Log.ScrollToEnd();
            };
        }

        private void CopyLogToClipboard_Click(object e, RoutedEventArgs o) {
            // copy log to clipboard
            var text = Log.Text;
            // An empty log leaves the clipboard as it was.
            if (string.IsNullOrEmpty(text)) {
                return;
            }

            // Clipboard access can throw while another process holds the clipboard. The copy is
            // then silently dropped.
            try {
                Clipboard.SetDataObject(text);
            }
            catch (System.Exception) {
            }
        }

        private void RefreshLog_Click(object e, RoutedEventArgs o) {
            m_Log.RefreshLog();
            Log.Clear();
        }

        /// <summary>
        /// Appends the log message.
        /// </summary>
        /// <param name="msg">The msg.</param>
        /// <param name="isSelf">
        /// True if the log should be focused and scrolled to the end
        /// after the message was added.
        /// </param>
        private void AppendLogMessage(string msg, bool isSelf = false) {
            // This is called from the Task.Run thread, so the append is marshalled to the UI
            // thread. The caller blocks until it is done.
            Dispatcher.Invoke(() => {
                Log.AppendText(msg + System.Environment.NewLine);

                // scroll to end for the messages received through the event
                if (isSelf) {
                    Log.Focus();
                    Log.ScrollToEnd();
                }
            });
        }

        /// <summary>
        /// Method to handle the incoming log events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="logs">The logs.</param>
        private void LogEventHandler(object sender, LogEntry[] logs) {
            foreach (var l in logs) {
                // Live entries that contain the logging prefix are skipped here. Only entries
                // without it are appended, and each one scrolls the box to the end.
                if (l.Message.Contains(m_Log.GetLoggingPrefix())) {
                    continue;
                }

                AppendLogMessage(l.ToString(), true);
            }
        }

        /// <summary>
        /// Runs a task that will read the log of the helper service and
        /// display the output in our local log.
        /// </summary>
        public void StartTailing() {
            Task.Run(() => {
                var logPath = Path.Combine(AppEnvironment.GetInstance().GetLogFolder(), ResourceLookup.GetString(2616));

                bool serviceInLog = false;
                // Fallback lines, sized for 10, shown only when no service line is found.
                var lastLog = new FixedSizedQueue<string>(10);
                // FileShare.ReadWrite lets the file open while another process still holds it open
                // for writing. Without it the open fails with an IOException.
                using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    using (var sr = new StreamReader(fs)) {
                        string currentLine;

                        // read all lines which are already in the log
                        while ((currentLine = sr.ReadLine()) != null) {
                            // once a service log line was found, add every following line
                            if (serviceInLog) {
                                AppendLogMessage(currentLine);
                            }
                            // if it is a service log line, add it and set an indicator for future addings
                            else if (currentLine.Contains(m_Log.GetLoggingPrefix())) {
                                AppendLogMessage(currentLine);
                                serviceInLog = true;
                            }

                            // add every line to our fail-over cache.
                            lastLog.Enqueue(currentLine);
                        }

                        // if in the previously logged data were not entries from the service found,
                        // show the fail over data.
                        if (!serviceInLog) {
                            foreach (var l in lastLog) {
                                AppendLogMessage(l);
                            }
                        }

                        // subscribe to the log for new changes
                        m_Log.Log.Register(LogEventHandler);
                    }
                }
            });
        }

        /// <summary>
        /// Subscribes to the log events of the service.
        /// </summary>
        public void SubscribeToLog() {
            m_Log.Log.Subscribe(LogEventHandler);
        }

        /// <summary>
        /// Gets the items to store in the settings.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<AppItem> GetItems() {
            yield return AppItem.Create(this);
        }
    }
}
