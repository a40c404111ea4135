/*
 * Keeps the machine awake while the VPN connection is up, unless the AllowSleepWhenVpnActive
 * setting permits sleep. Connection-state events and setting changes both lead to one of two
 * actions: start a background loop that keeps renewing the sleep block, or cancel that loop and
 * allow sleep again. Each start replaces the CancellationTokenSource field, and the loop uses the
 * instance it was handed as task state. Start subscribes to both events and applies the current
 * setting.
 */
using System;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Calmedor.ComLib;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common.GUI.Interop;
using App.ConnectionEvents;
using App.Logging;
using App.VpnClient;

namespace VpnSleepControl
{
    using Calmedor.Common;

    internal class SleepController
    {
        /// <summary>
        /// Milliseconds between renewals, so 30 seconds; cancelling ends the wait early because the
        /// token's wait handle is then set.
        /// </summary>
        private const int PreventSleepTaskIterationDelay = 30000;

        private readonly ILogger _log;
        private readonly IVpnClient _serviceConnection;
        private readonly Settings _config;
        private readonly ILogService _logService;
        private CancellationTokenSource _cancellationTokenSource;

        public SleepController(IVpnClient connection, Settings configuration, ILogService logService)
        {
            _log = LoggerFactory.Get(nameof(SleepController));

            _serviceConnection = connection ?? throw new ArgumentNullException(nameof(connection));
            _config = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logService = logService ?? throw new ArgumentNullException(nameof(logService));
        }

        public void Start()
        {
            // Removing before adding keeps a single subscription if Start is called more than
            // once.
            _serviceConnection.ConnectionStateChanged -= ConnectionStatusChanged;
            _serviceConnection.ConnectionStateChanged += ConnectionStatusChanged;
            _config.AllowSleepWhenVpnActiveChanged -= OnSettingChanged;
            _config.AllowSleepWhenVpnActiveChanged += OnSettingChanged;
            // Applies the current setting at once instead of waiting for the first change event.
            OnSettingChanged(this, EventArgs.Empty);
        }

        private void OnSettingChanged(object sender, EventArgs e)
        {
            bool allowSleep = _config.AllowSleepWhenVpnActive;

            // When sleep is disallowed but the VPN is not connected, nothing starts here; the
            // later Connected event starts the loop.
            if (allowSleep)
                RestorePreventSleepState();
            else if (_serviceConnection.GetConnectionState() == ConnectionState.Connected)
                StartPreventingSleep();

            // If the service cannot be told about the setting, the failure is logged and the local
            // behaviour still applies.
            try
            {
                _logService.GetConfiguration().SetAllowSleepWhenRasManActive(allowSleep);
            }
            catch (Exception ex)
            {
                _log.Error("Service could not be informed about AllowSleepWhenVpnActive", ex);
            }
        }

        private void ConnectionStatusChanged(object sender, ConnectionStateEventArgs e)
        {
            ConnectionState state = e.GetState();

            if (state == ConnectionState.Disconnected)
            {
                RestorePreventSleepState();
            }
            else if (state == ConnectionState.Connected)
            {
                if (!_config.AllowSleepWhenVpnActive)
                    StartPreventingSleep();
                else
                    RestorePreventSleepState();
            }
        }

        private void StartPreventingSleep()
        {
            // Cancels any earlier loop, which then stops at its next wake, before the field is
            // replaced.
            _cancellationTokenSource.CancelSafe();

            // Create cancellation source
            _cancellationTokenSource = new CancellationTokenSource();

            // The source is passed as task state so the loop and its disposal keep their own
            // instance even after a later start replaces the field.
            Task.Factory
            .StartNew(state => PreventSleepTask((CancellationTokenSource)state), _cancellationTokenSource)
            .ContinueWith(PreventSleepFinished);
        }

        private void RestorePreventSleepState()
        {
            _cancellationTokenSource.CancelSafe();
            NativeMethods.AllowSleep();
        }

        private void PreventSleepTask(CancellationTokenSource cancellationTokenSource)
        {
            // The sleep prevention is renewed in regular intervals until the task is cancelled.
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                NativeMethods.PreventSleep();

                try
                {
                    var cancellationToken = cancellationTokenSource.Token;
                    cancellationToken.WaitHandle.WaitOne(PreventSleepTaskIterationDelay);
                }
                catch (ObjectDisposedException)
                {
                    // Task cancelled while waiting.
                    return;
                }
            }
        }

        /// <summary>
        /// Runs after the loop ends, whatever its outcome, and disposes the source that loop used.
        /// </summary>
        private void PreventSleepFinished(Task e)
        {
            ((CancellationTokenSource)e.AsyncState).Dispose();
        }
    }
}
