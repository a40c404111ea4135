/*
 * Runs a Windows service that starts service hosts at a pipe address from configuration, then
 * waits in the background for a console user token and applies that user's settings. On resume
 * from suspend, or when a service context reports an unhandled external adapter change, it
 * launches the client executable in the console user's session, passing a reason string as its
 * arguments. The constructor registers the context factory, which wires each context's
 * adapter-change event to that launch. On stop, the hosts are stopped and the firewall of any
 * found context is freed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using ConfigurationService;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;
using Calmedor.VpnLib;
using Hosting;
using NativeHandles;
using ServiceContextCache;
using Services;
using SettingsStorage;

namespace WindowsService;

internal class VpnService2 : ServiceBase {
	private readonly ILogger logger = LoggerFactory.Get(nameof(VpnService2));

	private ServiceInterfacesManager _svcHosts;
	private IContainer components;

	public VpnService2() {
		InitializeComponent();
		_svcHosts = new ServiceRegistry(GlobalConfig.Get(Hosting.ConfigConsts.ServicePipeBaseAddr));
		// Registered in the constructor, so the factory is in place before OnStart creates hosts;
		// each context built through it gets the adapter-change subscription.
		ServiceContextRegistry.ContextFactory = ServiceContextAlloc;
	}

	private void InitializeComponent() {
		components = new System.ComponentModel.Container();
		ServiceName = "bramebex";
		CanHandlePowerEvent = true;
	}

	/// <summary>
	/// Runs on a thread-pool task. After the delay, it retries until a console user token resolves
	/// to a name. A user who is absent from settings or has no AppData folder ends the task without
	/// a launch. Otherwise it retries every 500 ms until StartProcessAsUser returns a positive
	/// value.
	/// </summary>
	private void LaunchClientWithDelay(string arguments, int delay = 4000) {
		Task.Run(delegate {
			try {
				Thread.Sleep(delay);
				var users = AppSettings.Load().Users;
				var executablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GlobalConfig.Get("ClientExecutable"));
				// This loop has no retry limit; it ends only on a missing user, a successful start
				// or an exception.
				while (true) {
					using (SafeNativeHandle sessionHandle = RuntimeOperators.GetConsoleUserToken()) {
						if (sessionHandle.IsInvalid()) {
							Thread.Sleep(500);
							continue;
						}

						string userName;
						try {
							using (var identity = new WindowsIdentity(sessionHandle.Handle)) {
								userName = identity.Name;
							}
						} catch (Exception e) {
							logger.Error("Failed to resolve the session user", e);
							Thread.Sleep(300);
							continue;
						}

						var user = users.FirstOrDefault(u => u.User == userName);
						if (user == null || !Directory.Exists(user.AppDataFolder))
							return;

						// The arguments are appended, unquoted, after one space.
						if (RuntimeOperators.StartProcessAsUser(executablePath + " " + arguments, sessionHandle) > 0)
							return;
						Thread.Sleep(500);
					}
				}
			} catch (Exception e) {
				// Exceptions not caught by the per-iteration identity handling end the whole task
				// here.
				logger.ErrorWithSentry("Failed to run delayed session task", e);
			}
		});
	}

	protected override void OnStart(string[] args) {
		_svcHosts.CreateHosts();
		_svcHosts.StartHosts();
		// Started as a task so OnStart returns while the work waits for a logged-on user.
		Task.Run(DoBackgroundWork);
	}

	protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
		logger.Debug($"OnPowerEvent: {powerStatus}");
		if (powerStatus == PowerBroadcastStatus.ResumeSuspend) {
			LaunchClientWithDelay("Operating system resume from suspend (delay)");
		}
		return base.OnPowerEvent(powerStatus);
	}

	protected override void OnStop() {
		_svcHosts.StopHosts();
		var svcCtx = ServiceContextRegistry.FindAnyContext();
		// FindAnyContext may return null when no context exists, and the firewall is then left
		// untouched.
		svcCtx?.FreeFirewall();
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			if (_svcHosts != null) {
				_svcHosts.Dispose();
				_svcHosts = null;
			}
			if (components != null)
				components.Dispose();
		}

		base.Dispose(disposing);
	}

	private ServiceContext ServiceContextAlloc() {
		var ctx = new ServiceContext();
		ctx.ExternAdapterChangeHandler.ExternAdapterChangeNotHandled += onExternAdapterChangeNotHandled;
		return ctx;
	}

	private void onExternAdapterChangeNotHandled(object sender, EventArgs e) {
		LaunchClientWithDelay("External adapter change determination not handled (delay)", 0);
	}

	private void DoBackgroundWork() {
		Thread.Sleep(500);
		SafeNativeHandle sessionHandle;
		// Polls every 100 ms with no timeout, so the settings step waits until a console user logs
		// on.
		do {
			Thread.Sleep(100);
			sessionHandle = RuntimeOperators.GetConsoleUserToken();
		} while (sessionHandle.IsInvalid());

		// The token is disposed whether or not ApplyUserSettings throws, and the Info line below
		// is logged in both cases.
		using (sessionHandle) {
			try {
				VpnConfigurationService.ApplyUserSettings(sessionHandle.Handle);
			} catch (Exception e) {
				this.logger.ErrorWithSentry("Failed to determine process executable path", e);
			}
		}

		logger.Info("Session user settings applied");
	}
}
