/*
 * Keeps a client connection to a local service over four named-pipe channels, and exposes the
 * objects built on those channels as properties that raise change events. Refresh opens the log,
 * network, configuration and connection channels in that order under a lock, pings through Log,
 * then stores a fresh GUID as the host name. Each Open method is also the Faulted handler for the
 * channel it creates, so a faulted channel is closed and rebuilt by the same code. ReplaceChannel
 * keeps one live channel of each kind.
 */
using System;
using System.ServiceModel;
using Calmedor.Common;
using Calmedor.ComLib;
using Logging;

namespace App.ServiceClient
{
	internal class VpnServiceClient : ILogSession
	{
		/// <summary>
		/// The four events are private. Callers subscribe through the Add and Remove methods, and
		/// each event fires only from its matching private setter.
		/// </summary>
		private event EventHandler<DataEventArgs<ConnectionInfo>> connectionChanged;

		private event EventHandler<DataEventArgs<ISessionState>> itemChanged;

		private event EventHandler<DataEventArgs<IConfigurationChange>> stateChanged;

		private event EventHandler<DataEventArgs<ILogSink>> logChanged;

		public ConnectionInfo Connection
		{
			get => this.connection;
			// Raises connectionChanged with the old and new values only when value != the stored
			// one, so assigning the same instance raises nothing.
			private set
			{
				ConnectionInfo oldValue = this.connection;

				if (value != this.connection)
				{
					this.connection = value;
					this.connectionChanged?.Invoke(this, new DataEventArgs<ConnectionInfo>(oldValue, value));
				}
			}
		}

		public ISessionState GetCurrentItem()
		{
			return this.currentItem;
		}

		private void SetCurrentItem(ISessionState value)
		{
			ISessionState oldValue = this.currentItem;

			if (value != this.currentItem)
			{
				this.currentItem = value;
				this.itemChanged?.Invoke(this, new DataEventArgs<ISessionState>(oldValue, value));
			}
		}

		public IConfigurationChange GetCurrentState()
		{
			return this.currentState;
		}

		private void SetCurrentState(IConfigurationChange value)
		{
			IConfigurationChange oldValue = this.currentState;

			if (value != this.currentState)
			{
				this.currentState = value;
				this.stateChanged?.Invoke(this, new DataEventArgs<IConfigurationChange>(oldValue, value));
			}
		}

		public ILogSink Log
		{
			get => this.log;
			private set
			{
				ILogSink oldValue = this.log;

				if (value != this.log)
				{
					this.log = value;
					this.logChanged?.Invoke(this, new DataEventArgs<ILogSink>(oldValue, value));
				}
			}
		}

		public string GetHostName()
		{
			return this.hostName;
		}

		/// <summary>
		/// Unlike the other setters, this one raises no event.
		/// </summary>
		private void SetHostName(string value)
		{
			this.hostName = value;
		}

		public void AddConnectionChanged(EventHandler<DataEventArgs<ConnectionInfo>> handler)
		{
			this.connectionChanged += handler;
		}

		public void RemoveConnectionChanged(EventHandler<DataEventArgs<ConnectionInfo>> handler)
		{
			this.connectionChanged -= handler;
		}

		public void AddItemChanged(EventHandler<DataEventArgs<ISessionState>> handler)
		{
			this.itemChanged += handler;
		}

		public void RemoveItemChanged(EventHandler<DataEventArgs<ISessionState>> handler)
		{
			this.itemChanged -= handler;
		}

		public void AddStateChanged(EventHandler<DataEventArgs<IConfigurationChange>> handler)
		{
			this.stateChanged += handler;
		}

		public void RemoveStateChanged(EventHandler<DataEventArgs<IConfigurationChange>> handler)
		{
			this.stateChanged -= handler;
		}

		public void AddLogChanged(EventHandler<DataEventArgs<ILogSink>> handler)
		{
			this.logChanged += handler;
		}

		public void RemoveLogChanged(EventHandler<DataEventArgs<ILogSink>> handler)
		{
			this.logChanged -= handler;
		}

		public void StartNewLoggingSession()
		{
			// Each call makes a new random GUID, so every Refresh leaves a different host name,
			// and the value is also written to the file log.
			var fingerprint = Guid.NewGuid().ToString();

			this.logger.Debug("Create ServiceBridge instance with fingerprint " + fingerprint);

			this.SetHostName(fingerprint);
		}

		public void Refresh()
		{
			// The lock keeps two Refresh calls from interleaving their channel opens. The Ping
			// afterwards goes through whatever Log the latest successful OpenLogChannel set.
			lock (this.syncRoot)
			{
				this.OpenLogChannel();
				this.OpenNetworkChannel();
				this.OpenConfigurationChannel();
				this.OpenConnectionChannel();
				((ILog) this.Log).Ping();

				this.StartNewLoggingSession();
			}
		}

		private void OpenLogChannel(object sender = null, EventArgs e = null)
		{
			// As a Faulted handler, sender is the faulted channel, which is unsubscribed and
			// closed before a new channel is built. From Refresh, sender is null, so this step is
			// skipped.
			var channel = sender as ICommunicationObject;

			if (channel != null)
			{
				channel.Faulted -= this.OpenLogChannel;
				channel.SafeClose();
			}
			// The callback must exist before the factory because the duplex InstanceContext wraps
			// it. It receives the channel only after the open succeeds.
			var logCallback = new Calmedor.Services.VpnSvc.Log();
			ILog logChannel =
				new DuplexChannelFactory<ILog>(
					new InstanceContext(logCallback), new NetNamedPipeBinding(), this.pipeAddress + ResourceApi.StringResources.GetString(19588))
					.CreateChannel();

			// If the open fails, nothing is stored and no handler is attached, so Log and the
			// stored channel keep their earlier values.
			if (!((ICommunicationObject) logChannel).TryOpen())
			{
				return;
			}
			ReplaceChannel(ref this.logChannelObject, (ICommunicationObject) logChannel, this.OpenLogChannel);
			((ICommunicationObject) logChannel).Faulted += this.OpenLogChannel;
			logCallback.SetChannel(logChannel);
			this.Log = logCallback;
		}

		private void OpenNetworkChannel(object sender = null, EventArgs e = null)
		{
			var channel = sender as ICommunicationObject;

			if (channel != null)
			{
				channel.Faulted -= this.OpenNetworkChannel;
				channel.SafeClose();
			}

			// Same pattern but without a callback. On success the channel is wrapped in a
			// NetworkWatcher and published through SetCurrentState, and on failure the method
			// simply ends.
			INetwork iNetWork = new ChannelFactory<INetwork>(
				new NetNamedPipeBinding(), this.pipeAddress + ResourceApi.StringResources.GetString(19600)).CreateChannel();
			if (((ICommunicationObject) iNetWork).TryOpen())
			{
				ReplaceChannel(ref this.networkChannelObject, (ICommunicationObject) iNetWork, this.OpenNetworkChannel);
				((ICommunicationObject) iNetWork).Faulted += this.OpenNetworkChannel;
				this.SetCurrentState(new NetworkWatcher(iNetWork));
			}
		}

		private void OpenConfigurationChannel(object sender = null, EventArgs e = null)
		{
			ICommunicationObject channel = sender as ICommunicationObject;

			if (channel != null)
			{
				channel.Faulted -= this.OpenConfigurationChannel;
				channel.SafeClose();
			}
			IConfiguration iconfiguration =
				new ChannelFactory<IConfiguration>(
					new NetNamedPipeBinding(), this.pipeAddress + ResourceApi.StringResources.GetString(19620))
					.CreateChannel();
			// A successful open wraps the channel in a ConfigurationWatcher and raises itemChanged
			// through SetCurrentItem.
			if (((ICommunicationObject) iconfiguration).TryOpen())
			{
				ReplaceChannel(ref this.configurationChannelObject, (ICommunicationObject) iconfiguration, this.OpenConfigurationChannel);
				((ICommunicationObject) iconfiguration).Faulted += this.OpenConfigurationChannel;
				this.SetCurrentItem(new ConfigurationWatcher(iconfiguration));
			}
		}

		private void OpenConnectionChannel(object sender = null, EventArgs e = null)
		{
			ICommunicationObject channel = sender as ICommunicationObject;

			if (channel != null)
			{
				channel.Faulted -= this.OpenConnectionChannel;
				channel.SafeClose();
			}
			// Created with null and bound through SetConnection only once the open succeeds, then
			// published through Connection.
			ConnectionCallback con = new ConnectionCallback(null);
			IConnection connectionChannel = new DuplexChannelFactory<IConnection>(
				new InstanceContext(con), new NetNamedPipeBinding(), this.pipeAddress + ResourceApi.StringResources.GetString(19652)).CreateChannel();

			if (!((ICommunicationObject) connectionChannel).TryOpen())
			{
				return;
			}
			ReplaceChannel(ref this.connectionChannelObject, (ICommunicationObject) connectionChannel, this.OpenConnectionChannel);
			((ICommunicationObject) connectionChannel).Faulted += this.OpenConnectionChannel;
			con.SetConnection(connectionChannel);
			this.Connection = con;
		}

		/// <summary>
		/// Unhooks handler from the stored channel and closes it before overwriting the field with
		/// next, so only the newest channel of each kind stays subscribed to Faulted. The ref
		/// parameter updates the caller's own field.
		/// </summary>
		private static void ReplaceChannel(ref ICommunicationObject current, ICommunicationObject next, EventHandler handler)
		{
			if (current != null)
			{
				current.Faulted -= handler;
				current.SafeClose();
			}
			current = next;
		}

		public VpnServiceClient()
		{
			LoggingApi.FileLogger fileLogger = new LoggingApi.FileLogger(ResourceApi.StringResources.GetString(19678));
			fileLogger.Initialize(false);
			this.logger = fileLogger;
			this.syncRoot = new object();
			// Every channel address is pipeAddress followed by a resource string, so this must be
			// set before any Open method runs.
			this.pipeAddress = Configuration.GlobalConfig.Get(ResourceApi.StringResources.GetString(19714));
		}

		private readonly LoggingApi.FileLogger logger;
		private readonly object syncRoot;

		private ILogSink log;
		private IConfigurationChange currentState;
		private ISessionState currentItem;
		private ConnectionInfo connection;

		/// <summary>
		/// Each field holds the last channel that opened successfully for its kind. They start
		/// null, so the first ReplaceChannel call has nothing to close.
		/// </summary>
		private ICommunicationObject logChannelObject;
		private ICommunicationObject networkChannelObject;
		private ICommunicationObject configurationChannelObject;
		private ICommunicationObject connectionChannelObject;

		private readonly string pipeAddress;

		private string hostName;
	}
}
