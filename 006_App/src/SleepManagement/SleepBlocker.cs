/*
 * Keeps the machine awake while the connection is up, unless the AllowSleepWhenVpnActive setting
 * allows sleep. Start subscribes to connection-state and setting changes, then applies the current
 * setting once. Keeping awake runs a background loop that calls NativeMethods.PreventSleep every
 * 30 seconds until its token source is cancelled. Stopping cancels that loop and calls
 * NativeMethods.AllowSleep.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common;
using Calmedor.Common.GUI;
using Calmedor.Common.GUI.Interop;
using Calmedor.ComLib;
using Calmedor.Configuration;
using bu0I3sSm5uB9WnKeOCy;
using rBHjPEfqmw4RtHPr9aR;
using TIL98o6J3T0y7DXpxm0;
using YGTSu9GM9hoLlmeAXtG;

namespace SleepManagement
{
	internal class SleepBlocker
	{
		public SleepBlocker(IConnectionManager connectionValuesProvider, Settings settings, IServiceHost configurationRedirectableProxy)
		{
			this.connectionManager = connectionValuesProvider ?? throw new ArgumentNullException("connectionValuesProvider");
			this.settings = settings ?? throw new ArgumentNullException("settings");
			this.serviceHost = configurationRedirectableProxy ?? throw new ArgumentNullException("configurationRedirectableProxy");
		}

		public void Start()
		{
			// Removing before adding means calling Start again leaves a single subscription.
			this.connectionManager.ConnectionStateChanged -= OnConnectionStateChanged;
			this.connectionManager.ConnectionStateChanged += OnConnectionStateChanged;
			this.settings.JLiN2nGwMJ(this.OnSleepSettingChanged);
			this.settings.jV5NsjAIkA(this.OnSleepSettingChanged);
			// Applies the current setting at once instead of waiting for the first change.
			this.OnSleepSettingChanged(this, EventArgs.Empty);
		}

		private void OnSleepSettingChanged(object b, EventArgs e)
		{
			bool allowSleepWhenVpnActive = this.settings.AllowSleepWhenVpnActive;
			// If sleep is not allowed but the state is not Connected, nothing starts here; the
			// later Connected event starts the loop.
			if (allowSleepWhenVpnActive)
			{
				this.StopPreventingSleep();
			}
			else if (this.connectionManager.a7BGbh3FDc() == ConnectionState.Connected)
			{
				this.StartPreventingSleep();
			}
			// A failure here is only logged, so the local sleep state set above stays in place.
			try
			{
				this.serviceHost.zKaYMc2y82().SetAllowSleepWhenRasManActive(allowSleepWhenVpnActive);
			}
			catch (Exception ex)
			{
				this.log.Error("Cannot reconfigure sleep mode setting.", ex);
			}
		}

		private void OnConnectionStateChanged(object b, p3HtupSyAPqxtrMPebr e)
		{
			ConnectionState connectionState = e.State;
			if (connectionState == ConnectionState.Disconnected)
			{
				this.StopPreventingSleep();
			}
			else if (connectionState == ConnectionState.Connected)
			{
				bool allowSleepWhenVpnActive = this.settings.AllowSleepWhenVpnActive;
				if (allowSleepWhenVpnActive)
				{
					this.StopPreventingSleep();
				}
				else
				{
					this.StartPreventingSleep();
				}
			}
		}

		private void StartPreventingSleep()
		{
			// Cancelling the previous loop first keeps only one loop running.
			this.cancellationTokenSource.CancelSafe();
			CancellationTokenSource source = new CancellationTokenSource();
			this.cancellationTokenSource = source;
			// The lambdas capture this loop's own source, so replacing the field later cannot
			// dispose a running loop's source.
			Task.Factory.StartNew(() => this.PreventSleepLoop(source)).ContinueWith(t => source.Dispose());
		}

		private void StopPreventingSleep()
		{
			this.cancellationTokenSource.CancelSafe();
			NativeMethods.AllowSleep();
		}

		private void PreventSleepLoop(CancellationTokenSource source)
		{
			while (!source.IsCancellationRequested)
			{
				NativeMethods.PreventSleep();
				try
				{
					CancellationToken token = source.Token;
					// Returns early when cancelled, so stopping does not wait out the 30-second
					// pause.
					token.WaitHandle.WaitOne(30000);
				}
				catch (ObjectDisposedException)
				{
					break;
				}
			}
		}

		private void OnPreventSleepLoopCompleted(Task b)
		{
			this.cancellationTokenSource.Dispose();
		}

		private readonly IO7myo685uDWgJO1UZF log = new IO7myo685uDWgJO1UZF(nameof(SleepBlocker));

		private readonly IConnectionManager connectionManager;

		private readonly Settings settings;

		private readonly IServiceHost serviceHost;

		/// <summary>
		/// Holds the source of the most recently started loop.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;
	}
}
