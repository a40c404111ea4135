/*
 * Watches a VPN connection and, each time an IKEv2 connection reports Connected in an event not
 * already handled, starts a background task that polls the kill switch check. If the check keeps
 * refusing while the connection is still up, the task disconnects it. The cancellationSource field
 * is shared: a new Connected event cancels the old monitor before storing a new source, and
 * Disconnected cancels it. Nothing runs until SubscribeConnectionEvents is called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.ComLib;
using Calmedor.Common;

namespace Connection.Management
{
	internal class ConnectionMonitor
	{
		public ConnectionMonitor(VpnService.VpnConnection vpnConnection, Checks.IAccessCheck killSwitch)
		{
			this.logger = new Logger("ConnectionStateHookKillSwitch-task");
			this.connection = (vpnConnection ?? throw new ArgumentNullException("vpnConnection"));
			this.killSwitch = (killSwitch ?? throw new ArgumentNullException("killSwitch"));
		}

		public void SubscribeConnectionEvents()
		{
			this.connection.ConnectionStateChanged += this.OnConnectionStateChanged;
		}

		private void MonitorKillSwitch(CancellationTokenSource cancellationSource)
		{
			CancellationToken token;
			try
			{
				// Reading Token from an already disposed source throws, which ends the monitor.
				token = cancellationSource.Token;
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			while (!token.IsCancellationRequested)
			{
				bool flag = false;
				// Up to three checks 2 s apart; e.g. refused three times means about 6 s of
				// waiting, flag true, and a disconnect if the check still refuses.
				for (int num = 0; num < 3; num++)
				{
					if (this.connection.IsDisconnecting() || this.connection.GetState() != ConnectionState.Connected)
					{
						flag = false;
						break;
					}
					if (this.killSwitch.IsAllowed())
					{
						break;
					}
					flag = true;
					try
					{
						token.WaitHandle.WaitOne(2000);
					}
					catch (ObjectDisposedException)
					{
						return;
					}
				}
				// The recheck keeps a check that passed after a refusal, which leaves flag true,
				// from disconnecting.
				if (flag && !token.IsCancellationRequested && !this.killSwitch.IsAllowed())
				{
					this.logger.Info("Softly disconnecting because of Killswitch");
					this.connection.Disconnect(true);
				}
				try
				{
					token.WaitHandle.WaitOne(1000);
				}
				catch (ObjectDisposedException)
				{
					return;
				}
			}
		}

		private void OnConnectionStateChanged(object sender, ConnectionStateEventArgs args)
		{
			ConnectionState state = args.GetState();
			if (state == ConnectionState.Disconnected)
			{
				this.cancellationSource.CancelSafe();
				return;
			}
			if (state != ConnectionState.Connected)
			{
				return;
			}
			if (this.connection.GetProtocol() != VpnProtocol.Ikev2)
			{
				return;
			}
			if (args.IsHandled())
			{
				return;
			}
			this.cancellationSource.CancelSafe();
			CancellationTokenSource source = new CancellationTokenSource();
			this.cancellationSource = source;
			// The source travels as task state so OnMonitorFinished disposes this source even
			// after the field points to a newer one.
			Task.Factory.StartNew(s => this.RunMonitor((CancellationTokenSource)s), source).ContinueWith(this.OnMonitorFinished);
		}

		private void RunMonitor(CancellationTokenSource source)
		{
			try
			{
				this.logger.Debug("Starting ConnectionStateHook Killswitch Monitor");
				this.MonitorKillSwitch(source);
			}
			finally
			{
				this.logger.Debug("Stopped ConnectionStateHook Killswitch Monitor");
			}
		}

		private void OnMonitorFinished(Task task)
		{
			// This disposes the source that was created together with the finished task.
			((CancellationTokenSource)task.AsyncState).Dispose();
		}

		private readonly Logger logger;

		private readonly VpnService.VpnConnection connection;

		private readonly Checks.IAccessCheck killSwitch;

		private CancellationTokenSource cancellationSource;
	}
}
