using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using App.ConnectionLog;
using Calmedor.Common.GUI;
using Events;

namespace Calmedor.Views.Settings.Support {
    /// <summary>
    /// Interaction logic for ConnectionLog.xaml
    /// </summary>
    public partial class ConnectionLog: UserControl, ISuggestionContainer {
        /// <summary>
        /// The settings page's ConnectionLogVM, which the page hands this view as its data context.
        /// </summary>
        private ILogSession m_Log => (ILogSession)DataContext;

        public ConnectionLog() {
            InitializeComponent();

            Loaded += (e, o) => {
                Log.Focus();
                Log.ScrollToEnd();
            };
        }

        private void CopyLogToClipboard_Click(object sender, RoutedEventArgs e) {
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

        private void RefreshLog_Click(object sender, RoutedEventArgs e) {
            m_Log.StartNewLoggingSession();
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
        /// Method to handle the incoming log lines: a line that came live is focused and scrolled to.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="line">The line, and whether it came live.</param>
        private void LogEventHandler(object sender, ValueChangedEventArgs line) {
            AppendLogMessage(line.Label, line.IsEnabled);
        }

        /// <summary>
        /// Shows the log of the helper service in our local log: what the log session reads from its
        /// file, then what the service logs.
        /// </summary>
        public void StartTailing() {
            m_Log.OnAddLine += LogEventHandler;
            m_Log.EnableLogOutputAsync();
        }

        /// <summary>
        /// Stops following the log events of the service, as the page is left.
        /// </summary>
        public void SubscribeToLog() {
            m_Log.OnAddLine -= LogEventHandler;
            m_Log.DisableLogOutput();
        }

        /// <summary>
        /// Gets the items to store in the settings.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<SuggestionItem> GetItems() {
            yield return SuggestionItem.FromParentTabItem(this);
        }
    }
}
