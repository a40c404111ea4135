/*
 * ApplicationHost builds the client's services in its constructor, in a dependency order, and
 * exposes them through read-only properties and getters. After construction it reacts to four
 * callbacks. Connection state changes schedule an account data reload after a reconnect. A newly
 * available service interface triggers pushing settings to it and starting the sleep blocker and
 * service hosts. Loaded account data is copied into the persisted settings. An API-gone notice
 * shows a message and ends the process. The settings object from AppSettings is the shared state
 * that most of these paths read or write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using Bootstrapper;
using Configuration;
using Calmedor.ComLib;
using Calmedor.Common.Rpc;
using Calmedor.Localization;
using B7NG9Ff9tVtFAYHZkRy;
using bhhU8glh8pETWSong2J;
using bu0I3sSm5uB9WnKeOCy;
using C9W6PQGbaC2sCZkabuZ;
using cirXcnSuga9h3ML06gp;
using cIyRtDSH0OXmCaTwnum;
using CX4HStfKaTaxRdKn4rw;
using d04Mj9GwtMo8lNra3kI;
using D67ms0lJkYcEHxggAMb;
using Dro7uGfZrRrkvmM6Vyy;
using fjJdoaSPOQWfawOJoX2;
using fmqxZ8SxU7xi4vW2N0n;
using fpyoKplYMK4lmD3Msae;
using FXk4jaGSwda06M6IdBp;
using G3EquwS4vTQayqDBKMD;
using HFwoJASIByTry9qEr6u;
using IvHAS3l4QHNXA4EBDsD;
using IrkIxLBhc3UQ7GwI0J7;
using JZqkeyGY95YUYUFqdEd;
using KDPmc7f1YD5cUBvP9TG;
using KVCpVpfIKElJ7YgrHZe;
using KW4LlXUS7ixbOvyej33;
using LtOYHSlCONVG7b41tlq;
using Lw2Zy3fRiXBYnPZB0Lc;
using LXHpVil9LwjZVFqIIVw;
using MachineIdentity;
using Mbmus5Gk2Pr7PRtmUF3;
using milFCJf4X9H78oU6kI9;
using MO825ofQvErprCy9X6c;
using N4JWm2fs9FfUuSZRZ1c;
using noRHrhGUdMa6eX5IDNw;
using Nx1qY3G6kWpMfUF1qvT;
using oMnXEj6meh6N1o1YHLP;
using OPyLNRfh8vHtmGfX2JM;
using oPAVCAlmUYUepOitFZ6;
using OrJoFd7MOa22tYiElH;
using P73lvdSAsGR0wpf1Fpx;
using pbA9RQ6tn3FE8w73Kb;
using PHPkHfSCpiYIZ1l3WQO;
using pVsWIZX6Xxsnw7hmsuc;
using rBHjPEfqmw4RtHPr9aR;
using RhHTL9fo3iMSOCMTspg;
using RPAcOblqmjM6uCuKh85;
using RZSer1SknRt1RRA7mVD;
using SleepManagement;
using tAuI4hlI7ZZi3l3cbs6;
using TIL98o6J3T0y7DXpxm0;
using tltRcpGP4bpIrNMpHGy;
using UeiAfeO4aeFiKiiwVgn;
using uHWYGPOS7NRJ2RphXfQ;
using uNO5suSYtllRZBfpDTo;
using vLmuWXfNABSJVm4shWX;
using w6Lb84SZt8POBZx3gVS;
using wGZBStXHyFxUouLhhbr;
using WJpHxdGGlYVL1QKX9oj;
using wQCGlhS6KWi0Y8lDWO9;
using YfHnmWSRS6wTdljLcUr;
using YGTSu9GM9hoLlmeAXtG;
using yiMXICGyitmQX03Aem0;

namespace cUE9B2SvTCPEB5BcyC
{
	internal class ApplicationHost : HostContext, VersionProvider
	{
		/// <summary>
		/// Runs from the first Connecting event after a disconnect until the following Connected
		/// event, so the reload delay can subtract time already spent connecting; reset to null on
		/// each disconnect.
		/// </summary>
		private Stopwatch connectingStopwatch;

		/// <summary>
		/// Starts false, so a reload is only scheduled for connections that follow a Disconnected
		/// event, not for the first connection after startup.
		/// </summary>
		private bool accountReloadPending;

		private readonly string appDataFolder;

		private readonly V5eg7HGKrQPjYO12OFb diagnosticsLogger;

		private GeJr1lG5JEx6CLDSQ4m activeProfile;

		private readonly F8Nf7LGfaPPeRugI71V bandwidthMonitor;

		private readonly IVpnApi notifier;

		private readonly iDY5AnGaxAMu92Q8xrX notificationService;

		private readonly QRpmoeOl7CqnenS13Pq sessionHandler;

		private readonly nEo8sxGlLY9Q5KZK5MF configStore;

		private readonly mdwXUsfVfV8XHKpL7jG routeManager;

		private readonly INotificationService serverList;

		public System.Version Version
		{
			get;
		}

		public UTEpBwfcAhoTRVO0jdT AutoConnectManager
		{
			get;
		}

		public L8V0OHfjEGOn6jsrtbm SoftEtherVpnUpdater
		{
			get;
		}

		public nC2qPefzGgJZ54a2Bqe IPFetcher
		{
			get;
		}

		public ISettingsStore AppSettings
		{
			get;
		}

		public IServiceHost ServiceInterface
		{
			get;
		}

		public IConnectionManager ConnectManager
		{
			get;
		}

		public kSPAm8fg6mMr2oqy6ES Updater
		{
			get;
		}

		public ILoginManager LoginManager
		{
			get;
		}

		public f0ABeGfMwWhxnUCFpst AccountDataLoader
		{
			get;
		}

		public PcKqFMftUxArDIAKbaD MessageCenter
		{
			get;
		}

		/// <summary>
		/// Started only in OnServiceInterfaceChanged, each time a non-null service interface
		/// appears.
		/// </summary>
		private SleepBlocker PreventSleepOnActiveVpn
		{
			get;
		}

		/// <summary>
		/// Null until the first non-null service interface arrives, then created once and never
		/// replaced.
		/// </summary>
		private ServiceInterfacesManager ServiceHostsManager
		{
			get;
			set;
		}

		/// <summary>
		/// The order matters: the app data folder must exist before the settings file inside it is
		/// opened, ConnectManager must exist before SleepBlocker and the state handler use it, and
		/// the service interface handler is registered only after the objects it touches are built.
		/// </summary>
		public ApplicationHost()
		{
			this.appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), GlobalConfig.Get(RuntimeHelper.DA3Poickl5(34)));
			this.Version = new System.Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
			// CreateDirectory does nothing if the folder already exists, so this is safe on every
			// start.
			Directory.CreateDirectory(this.GetAppDataFolder());
			this.AppSettings = new trFD97lyZCmONC13L3G(Path.Combine(this.GetAppDataFolder(), RuntimeHelper.DA3Poickl5(66)), this.Version.ToString());
			this.serverList = new Mg5JCqS5tpbr5lQjNfp(this.AppSettings.Settings);
			this.bandwidthMonitor = new HG6rQblpxc6XnPWDgA5();
			this.ServiceInterface = new CpA573SpJDg4dNP8uXw();
			this.diagnosticsLogger = new LbS2TeSeME7qMSjfcGX();
			// These ServicePointManager and WebRequest settings are process-wide and take effect
			// before any of the components below are created.
			ServicePointManager.CheckCertificateRevocationList = true;
			WebRequest.DefaultWebProxy = null;
			ServicePointManager.DefaultConnectionLimit = 50;
			this.configStore = new yN6eahlLfVPCTVwyXnW();
			this.notifier = new iZXfSoSEnExUNjbjpdr(this);
			// Subscribes OnApiGone to the notifier, which was created on the previous line.
			this.GetNotifier().co4Y9ZZ1CF(this.OnApiGone);
			this.notificationService = new wA4YwISbNS1obP3OX9A();
			this.sessionHandler = new Q4G0xwSK022LXjFICBQ(new C28cgMltjZfPCF5J4JN(this.ServiceInterface), this);
			this.ConnectManager = new gctOVOS25rtyc55rgCC(this);
			// Subscribed before the auto-connect manager starts at the end, so no state change it
			// causes can be missed.
			this.ConnectManager.ConnectionStateChanged += this.OnConnectionStateChanged;
			this.PreventSleepOnActiveVpn = new SleepBlocker(this.ConnectManager, this.AppSettings.Settings, this.ServiceInterface);
			this.Updater = new xDj47bS05axxHWMHgc7(this);
			this.IPFetcher = new EpDbLqSOtODgDEBqi4V(this);
			this.LoginManager = new IHKrmkleNnpWqc8x6v2(this.GetNotifier(), new MachineIdProvider(this.ServiceInterface), this.AppSettings);
			this.AccountDataLoader = new zjWkjllEuM15b1SagvT(this);
			// Registers OnAccountDataLoaded, which writes each loaded result into AppSettings and
			// saves it.
			this.AccountDataLoader.VIc4GBoiRh(this.OnAccountDataLoaded);
			this.routeManager = new xE0w7NlDx2Fd7Sobhw8(this, () => ResourceNames.NetworkNode_Automatic.ToString());
			this.MessageCenter = new yFAnenl8QORxDjmC2M2(this);
			new VP9XmkSW6ZYusfivOBC(this.ConnectManager, this.GetConfigStore()).YKtCOCTHkM();
			new pcX0GHSria0lJa8kSUA(this.GetActiveProfile(), new bSkH39GX2QFTk6Z4UJo[]
			{
				this.GetNotifier(),
				this.GetNotificationService(),
				this.GetSessionHandler()
			}).xv9C7vh9bj();
			new Q1JyUmlzbLibrQqVqZ6(this).oZsCmt9kde();
			OZhHY8S3Zfxkkj4ulCL softEtherVpnUpdater = new OZhHY8S3Zfxkkj4ulCL(this);
			this.SoftEtherVpnUpdater = softEtherVpnUpdater;
			softEtherVpnUpdater.jxj7viggHl();
			// Registered after all the components are built, because the handler calls
			// ApplyServiceInterfaceSettings and starts PreventSleepOnActiveVpn.
			this.ServiceInterface.gPWYEAE6Pw(this.OnServiceInterfaceChanged);
			JMgqu5l5sL8C3vYPuPe autoConnectManager = new JMgqu5l5sL8C3vYPuPe(this);
			autoConnectManager.sASHTt9p0E();
			this.AutoConnectManager = autoConnectManager;
		}

		public string GetAppDataFolder()
		{
			return this.appDataFolder;
		}

		public V5eg7HGKrQPjYO12OFb GetDiagnosticsLogger()
		{
			return this.diagnosticsLogger;
		}

		public GeJr1lG5JEx6CLDSQ4m GetActiveProfile()
		{
			return this.activeProfile;
		}

		public void SetActiveProfile(GeJr1lG5JEx6CLDSQ4m value)
		{
			this.activeProfile = value;
		}

		public F8Nf7LGfaPPeRugI71V GetBandwidthMonitor()
		{
			return this.bandwidthMonitor;
		}

		public IVpnApi GetNotifier()
		{
			return this.notifier;
		}

		public iDY5AnGaxAMu92Q8xrX GetNotificationService()
		{
			return this.notificationService;
		}

		public QRpmoeOl7CqnenS13Pq GetSessionHandler()
		{
			return this.sessionHandler;
		}

		public nEo8sxGlLY9Q5KZK5MF GetConfigStore()
		{
			return this.configStore;
		}

		public mdwXUsfVfV8XHKpL7jG GetRouteManager()
		{
			return this.routeManager;
		}

		public INotificationService GetServerList()
		{
			return this.serverList;
		}

		/// <summary>
		/// Disconnected arms a reload and clears the timer. Connecting starts the timer only while
		/// a reload is armed. Connected fires the reload once and disarms it.
		/// </summary>
		private void OnConnectionStateChanged(object sender, p3HtupSyAPqxtrMPebr e)
		{
			if (e.State == ConnectionState.Disconnected)
			{
				this.connectingStopwatch = null;
				this.accountReloadPending = true;
			}
			else if (e.State == ConnectionState.Connecting)
			{
				// With no reload pending, a Connecting event is ignored and the stopwatch stays
				// null.
				if (!this.accountReloadPending)
				{
					return;
				}
				if (this.connectingStopwatch == null)
				{
					this.connectingStopwatch = Stopwatch.StartNew();
				}
			}
			if (e.State == ConnectionState.Connected && this.accountReloadPending)
			{
				this.accountReloadPending = false;
				// The reload waits about 5 seconds from the start of connecting, but never less
				// than 500 ms. For example, 1200 ms spent connecting gives 3800 ms, and 6000 ms
				// gives -1000, clamped to 500. With no stopwatch the delay is 5000 ms.
				long ms = Math.Max(500L, 5000L - ((this.connectingStopwatch != null) ? this.connectingStopwatch.ElapsedMilliseconds : 0L));
				this.AccountDataLoader.BeginLoadAsync(false, false, (int)ms);
			}
		}

		/// <summary>
		/// Copies the current AppSettings values into a ServiceSettings object and sends it to the
		/// service. Any exception is logged and not rethrown, so callers continue.
		/// </summary>
		public void ApplyServiceInterfaceSettings()
		{
			Calmedor.Configuration.Settings settings = this.AppSettings.Settings;
			IO7myo685uDWgJO1UZF logger = new IO7myo685uDWgJO1UZF(RuntimeHelper.DA3Poickl5(94));
			try
			{
				ServiceSettings serviceSettings = new ServiceSettings();
				serviceSettings.AutoConnect = settings.DdZNL1qcUB.IsActive;
				serviceSettings.ClientSettings = this.AppSettings.lvH4UkZoIr();
				serviceSettings.BindVpn = settings.BindVpn;
				serviceSettings.AvoidDnsLeaks = settings.AvoidDnsLeaks;
				serviceSettings.LimitConnectionToVpn = settings.LimitConnectionToVpn;
				serviceSettings.ReconnectIfConnectionDrops = settings.ReconnectIfConnectionDrops;
				// A null MTU is sent when custom MTU is off, so the Mtu value is ignored in that
				// case.
				serviceSettings.VpnAdapterMtu = (settings.UseCustomMtu ? new int?(settings.Mtu) : null);
				serviceSettings.KillSwitchWhitelist = settings.IZQ6mUxSwr;
				// Each app list entry can yield several strings, and SelectMany flattens them into
				// one list per category.
				serviceSettings.FirewallParams = new FirewallParams
				{
					WhitelistedApps = (from a in settings.scZNgw0g1B.LwMRpmJGPj
					select a.DmhtprbE3D()).SelectMany((IEnumerable<string> x) => x).ToList<string>(),
					BlacklistedApps = (from a in settings.scZNgw0g1B.WbUR8uJ99X
					select a.DmhtprbE3D()).SelectMany((IEnumerable<string> x) => x).ToList<string>(),
					LimitToVpnApps = (from a in settings.scZNgw0g1B.XOvtuNix2r
					select a.DmhtprbE3D()).SelectMany((IEnumerable<string> x) => x).ToList<string>(),
					Mode = settings.scZNgw0g1B.Mode,
					LimitConnectivityToVpn = settings.scZNgw0g1B.OEqtQjMbmK,
					LimitAppsToVpn = settings.scZNgw0g1B.LimitAppsToVpn,
					ExcludeIPRanges = settings.scZNgw0g1B.eD4t38YOxc
				};
				// This call is also inside the try, so a failure to reach the service is logged
				// here rather than propagated.
				this.ServiceInterface.zKaYMc2y82().SetServiceSettings(serviceSettings);
			}
			catch (Exception ex)
			{
				logger.Error(RuntimeHelper.DA3Poickl5(156), ex);
			}
		}

		/// <summary>
		/// Shows the message box before the call to Environment.Exit(0), so the user sees it before
		/// the process ends with code 0.
		/// </summary>
		private void OnApiGone(object sender, EventArgs e)
		{
			((IMessageBoxService)this.GetActiveProfile()).ShowMessageBox(ResourceNames.App_APIGoneText, ResourceNames.App_APIGoneTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
			Environment.Exit(0);
		}

		public void ShowMainWindow()
		{
			((IDispatcher)DispatcherContext.Current).LL4hsjq3qI();
		}

		private void OnServiceInterfaceChanged(object sender, IEventSource<CFrvXoGJksHOYui4HWS> e)
		{
			// A null value is ignored, so nothing runs while the service interface is unavailable.
			if (e.BVNaRa7CAy() != null)
			{
				e.BVNaRa7CAy().SetAppDataFolder(this.GetAppDataFolder());
				this.PreventSleepOnActiveVpn.Start();
				this.ApplyServiceInterfaceSettings();
				// Ensures the hosts are created and started only once, even if the service
				// interface reappears several times.
				if (this.ServiceHostsManager == null)
				{
					this.ServiceHostsManager = new TC8Baj6yQUrWsR0gSOx();
					this.ServiceHostsManager.CreateHosts();
					this.ServiceHostsManager.StartHosts();
				}
			}
		}

		/// <summary>
		/// Overwrites the four account-derived settings with the values from e, then persists them.
		/// </summary>
		private void OnAccountDataLoaded(object sender, CdbBXtfpOkCGgXWp9Au e)
		{
			Calmedor.Configuration.Settings settings = this.AppSettings.Settings;
			// Stores the negation of z3GnwX0beV, so the two flags always hold opposite values
			// after a load.
			settings.oJj622GcB2 = !e.OV0DnnDZC7().z3GnwX0beV;
			settings.Jj9NPacCVv = (ITrafficLimitSource)e.VhrD53aYMD();
			settings.YAcNX5krFu = e.OV0DnnDZC7();
			settings.b9mNeJoqFQ = (IStartupFlags)e.rWtD08eJx9();
			// Saves on every load, so each reload after a reconnect writes the settings file
			// again.
			this.AppSettings.Save();
		}
	}
}
