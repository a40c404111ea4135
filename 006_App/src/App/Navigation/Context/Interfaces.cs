/*
 * Declares shared contracts: interfaces for services, settings, dialogs and view models, plus
 * several enums, with no implementation. IClientServices is the hub, and each of its members hands
 * out one further service. Many of those services are declared further down, such as the
 * configuration, dialogs, login, session, network tracker, IP fetcher, language provider and host
 * resolver, so code holding IClientServices reaches the rest through it. Change notification comes
 * in several forms: paired Add/Remove handler methods, one real event in ILogSession, and
 * INotifyPropertyChanged on IFirewallSettings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;

namespace App.Navigation.Context
{
	/// <summary>
	/// Services are reached either by Get methods or by properties, and SetWindowDialogs is the
	/// only setter. A dialog service can therefore be replaced after the object exists, while every
	/// other service is read-only through this contract.
	/// </summary>
	internal interface IClientServices : App.Version.IAppVersionInfo
	{
		string GetAppDataFolder();

		App.Services.IWindowsService GetWindowsService();

		AppConfiguration.IAppConfiguration AppSettings { get; }

		/// <summary>
		/// global:: makes the name resolve from the root namespace, so it reaches the Localization
		/// namespace declared below rather than any nested namespace with the same name.
		/// </summary>
		global::Localization.ILanguageProvider GetLocalization();

		App.Logging.ILogService ServiceInterface { get; }

		App.Logging.Levels.IClientSession GetClientSession();

		App.Diagnostics.IServerProbe GetServerProbe();

		App.Authentication.IAuthenticationService GetAuthenticationService();

		App.VpnClient.IVpnClient ConnectManager { get; }

		App.Firewall.IFirewallStatus InternetConnectionChecker { get; }

		App.Updates.IUpdateService Updater { get; }

		Networks.INetworkTracker GetNetworkTracker();

		App.Network.INetworkInfoProvider ServersPinging { get; }

		App.Busy.IBusyNotifier SoftEtherVpnUpdater { get; }

		IpTracking.IIpFetcher IPFetcher { get; }

		App.Installer.IInstallerLauncher GetInstallerLauncher();

		Sessions.Login.ILoginManager LoginManager { get; }

		App.ConnectionStatus.IConnectionStatusViewModel AccountDataLoader { get; }

		App.ServerSelection.IServerSelector AutoConnectManager { get; }

		WindowDialogs.IWindowDialogs GetWindowDialogs();

		void SetWindowDialogs(WindowDialogs.IWindowDialogs value);

		App.Messaging.IMessageCenter MessageCenter { get; }

		Dns.IHostResolver GetHostResolver();
		void ApplyServiceInterfaceSettings();
        void RefreshState();
    }
}

namespace AppConfiguration
{
	/// <summary>
	/// Save and HasChanges are separate members, so a caller can check for pending changes before
	/// it asks for a write.
	/// </summary>
	internal interface IAppConfiguration
	{
		Settings Settings { get; }

		SettingsProtection.SettingsProtector GetConfigStore();

		void Save();
        bool HasChanges();
        string GetFilePath();
    }
}

namespace WindowDialogs
{
	/// <summary>
	/// The dialog service also inherits the tray notifier and message box contracts, so one object
	/// covers windows, message boxes and tray notifications.
	/// </summary>
	internal interface IWindowDialogs : App.TrayIcon.ITrayNotifier, IMessageBoxService
	{
		/// <summary>
		/// The window is passed as a factory, so the implementation decides when to build it. The
		/// result has three states: true, false or null.
		/// </summary>
		Nullable<bool> ShowHostWindowDialog(Func<DialogWindows.DialogWindowBase> windowFactory, string caption);

		/// <summary>
		/// The manage window takes the current application list and returns a list of the same
		/// element type.
		/// </summary>
		IEnumerable<VpnApp.Theme.Contracts.SettingsPage.ISplitTunnelingApplicationInfoVM> ShowManageSplitTunnelingAppsWindow(string title, IEnumerable<VpnApp.Theme.Contracts.SettingsPage.ISplitTunnelingApplicationInfoVM> apps);

		System.Windows.Window ShowWindow();
	}
}

namespace Notifications
{
    /// <summary>
    /// Only IsChecked is settable, so selection is the one state a view can write back. Read state
    /// changes only through CommandMarkRead.
    /// </summary>
    public interface INotificationItem
    {
        System.Windows.Input.ICommand CommandMarkRead { get; }

        string Title { get; }

        string RawText { get; }

        bool IsRead { get; }

        bool CanMarkRead { get; }

        bool CanDelete { get; }

        bool IsUnknown { get; }

        bool IsChecked { get; set; }
    }
}

namespace Machine
{
	internal interface IMachineIdentity
	{
		string GetMachineId();
	}
}

namespace Intro
{
	/// <summary>
	/// The selected item and its index are both read-only, while the whole IntroItems list can be
	/// replaced.
	/// </summary>
	public interface IOnboardingViewModel
	{
		ICommand CommandStartTrial { get; }

		bool IsBusy { get; }

		ICommand CommandHaveAccount { get; }

		IntroItems.IIntroItem SelectedIntroItem { get; }

		int SelectedIntroItemIndex { get; }

		List<IntroItems.IIntroItem> IntroItems { get; set; }
	}
}

namespace App.Pricing
{
	/// <summary>
	/// The six actions take no arguments and return nothing, so an implementation knows which one
	/// was triggered only from which method was called.
	/// </summary>
	internal interface IViewActions
	{
		void OnPrimaryAction();

		void OnSecondaryAction();

		void OnTertiaryAction();

		void OnQuaternaryAction();

		void OnQuinaryAction();

		void OnSenaryAction();
	}
}

namespace IpTracking
{
	/// <summary>
	/// Status changes are delivered through paired Add/Remove methods, with IpInfo as the event
	/// argument, instead of a C# event. SetRefreshInterval takes a bare int that carries no unit in
	/// its type.
	/// </summary>
	internal interface IIpFetcher
	{
		void AddStatusChanged(EventHandler<IpInfo> handler);

		void RemoveStatusChanged(EventHandler<IpInfo> handler);

		void SetRefreshInterval(int interval);
	}
}

namespace Routes
{
	/// <summary>
	/// A location combines an Entry item and an Exit item with a numeric Id. It also inherits
	/// naming, favorite and default flags, and Clone returns the same interface type.
	/// </summary>
	public interface IServerLocation : App.Servers.Items.INamedItem, App.Favorites.IFavoritable, App.Defaults.IHasDefault
	{
		App.Geo.ILocationItemViewModel Entry { get; }

		App.Geo.ILocationItemViewModel Exit { get; }

		int Id { get; }

		IServerLocation Clone();
	}
}

namespace App.SplitTunneling
{
	/// <summary>
	/// The mode is exposed as three separate settable booleans rather than one enum. The
	/// Is...Visible properties are read-only and derive from state, which INotifyPropertyChanged
	/// lets the view refresh.
	/// </summary>
	public interface IFirewallSettings : App.SplitTunneling.ISplitTunnelingViewModel, INotifyPropertyChanged, App.Common.IAddRemoveCommands
	{
		/// <summary>
		/// The excluded IP ranges are held as one raw string.
		/// </summary>
		string ExcludeIPRangesRaw { get; set; }

		bool IsAppsVisible { get; }

		bool IsEmptyBlacklistedVisible { get; }

		bool IsEmptyWhitelistedVisible { get; }

		bool IsModeNoneChecked { get; set; }

		bool IsModeWhitelistedChecked { get; set; }

		bool IsModeBlacklistedChecked { get; set; }
	}
}

namespace Reconnect
{
	public interface IConnectionRecovery
	{
		ICommand CommandReconnectVpn { get; }

		ICommand CommandReenableInternet { get; }
	}
}

namespace App.KillSwitch
{
	public interface IKillSwitch
	{
		App.Scripts.IScriptSettings KillSwitchOnVM { get; }

		App.Scripts.IScriptSettings KillSwitchOffVM { get; }
	}
}

namespace Disconnect
{
    public interface IDisconnectPrompt
    {
        System.Windows.Input.ICommand CommandDisconnect { get; }

        string Notice { get; }
    }
}

namespace Calmedor.Core
{
	internal enum NoDataReason
	{
		None,
		TokenError,
		Internet,
		ApiIsNotReachable,
		ReachingApi
	}
}

namespace Calmedor.ViewModels
{
	/// <summary>
	/// The sbyte base keeps values small. None is set to -1, so the members that follow count from
	/// 0: Intro = 0, Login = 1, and so on up to PremiumTrialExpired = 8.
	/// </summary>
	internal enum CalmeDorPages : sbyte
	{
		None = -1,
		Intro,
		Login,
		Main,
		Locations,
		Settings,
		MessageCenter,
		SimplePopupMessage,
		PlanSelection,
		PremiumTrial,
		PremiumTrialExpired
	}
}

namespace Calmedor.ViewModels.Locations
{
	internal enum Mode
	{
		All,
		Streaming,
		Favorites,
		Multihop,
		EditCustom
	}
}

namespace Calmedor.ViewModels.Settings
{
	/// <summary>
	/// The tabs have no explicit values, so they run from Information = 0 to Browsers = 9.
	/// Reordering the members changes every stored or compared number.
	/// </summary>
	internal enum SettingsTab
	{
		Information,
		Settings,
		Lab,
		AutoConnect,
		SplitTunnel,
		Firewall,
		KillSwitch,
		Protocol,
		Support,
		Browsers
	}
}

namespace Sessions.Login
{
	internal interface ILoginManager
	{
		Task<Subscription> LoadAccountAsync();

		Task<Subscription> LoadPlanAsync();

		Task<bool> SignInAsync(string username, string password);

		Task<bool> ValidateTokenAsync(string token);

		Task<bool> IsAccountAvailableAsync(string account);
	}
}

namespace CommandSource
{
    public interface ICommandHolder : App.Servers.Items.INamedItem
    {
        System.Windows.Input.ICommand Command { get; }
    }
}

namespace FreeAccount2
{
	public interface IFreeAccountState
	{
		bool IsBusy { get; }

		bool IsFree { get; }

		string FreeDataUsage { get; }

		ICommand CommandActivateAccount { get; }

		ICommand CommandBuyNow { get; }

		ICommand CommandBack { get; }

		ICommand CommandToS { get; }

		ICommand CommandPrivacyPolicy { get; }
	}
}

namespace ApiErrors2
{
	/// <summary>
	/// The values start at 1, giving InvalidRequest = 1, Api = 2 and Validation = 3.
	/// default(ApiErrorKind) is 0, which matches no named member.
	/// </summary>
	internal enum ApiErrorKind
	{
		InvalidRequest = 1,
		Api,
		Validation
	}
}

namespace App.Support
{
	public interface IAlertMessage
	{
		string Title { get; }

		string Body { get; }

		ICommand CommandNavigate { get; }

		ICommand CommandClose { get; }
	}
}

namespace ItemLists
{
	internal interface IDataListProvider
	{
		List<Diagnostics.HostEntry> GetItems();
	}
}

namespace Multihop
{
	public interface ILocationSelector
	{
		ICommand CommandAdd { get; }

		IEnumerable<App.Network.Info.INetworkInfo> LocationsIn { get; }

		IEnumerable<App.Network.Info.INetworkInfo> LocationsOut { get; }

		App.Network.Info.INetworkInfo EntryServer { get; set; }

		App.Network.Info.INetworkInfo ExitServer { get; set; }

		string LocationsInFilter { get; set; }

		string LocationsOutFilter { get; set; }
	}
}

namespace App.ContactSupport
{
	public interface ISupportTicket
	{
		ICommand CommandSubmit { get; }

		ICommand CommandAssistant { get; }

		ICommand CommandCancel { get; }

		bool Submitting { get; }

		string SubmitStatus { get; }

		int Progress { get; }

		bool CanChangeTicketType { get; set; }

		bool SendLogs { get; set; }

		bool AdvancedDiagnostics { get; set; }

		bool CanRunAdvancedDiagnostics { get; }

		string SubmitStatusExtra { get; }

		string Email { get; set; }

		string Message { get; set; }

		Enum TicketType { get; set; }

		IEnumerable AvailableTicketTypes { get; }
	}
}

namespace Networks
{
	/// <summary>
	/// Current can be both read and set. The list of networks and the current network have separate
	/// notifications: a plain EventHandler for the list and EventHandler&lt;NetworkInfo&gt;
	/// carrying the new current network.
	/// </summary>
	internal interface INetworkTracker
	{
		NetworkInfo Current { get; set; }

		IReadOnlyCollection<NetworkInfo> GetNetworks();

		bool ContainsNetwork(NetworkInfo network);

		void AddNetworksChanged(EventHandler handler);

		void RemoveNetworksChanged(EventHandler handler);

		void AddCurrentNetworkChanged(EventHandler<NetworkInfo> handler);

		void RemoveCurrentNetworkChanged(EventHandler<NetworkInfo> handler);

		/// <summary>
		/// The method returns a delegate rather than a name, so the caller gets the name by
		/// invoking the delegate.
		/// </summary>
		Func<string> GetNetworkNameProvider();
	}
}

namespace App.Servers.Sorting
{
	public enum SortMode
	{
		ByCountryName,
		ByPing
	}
}

namespace App.Servers.Items
{
	/// <summary>
	/// Item is typed as object, so consumers must cast it to whatever the implementation wraps.
	/// </summary>
	public interface INamedItem
	{
		object Item { get; }

		string Name { get; }

		bool IsVisible { get; }
	}
}

namespace App.Common
{
	public interface IAddRemoveCommands
	{
		ICommand CommandAdd { get; }

		ICommand CommandRemove { get; }
	}
}

namespace AppSelection2
{
    public interface IAppSelector
    {
        System.Windows.Input.ICommand CommandSelectAll { get; }

        System.Windows.Input.ICommand CommandAddAnotherApp { get; }

        bool IsBusy { get; }

        bool CanShowWindowsApps { get; }

        string Title { get; }

        string SubTitle { get; }

        bool ShowWindowsApps { get; set; }

        System.Collections.ObjectModel.ObservableCollection<SplitTunnelingItems.ISelectableApp> Apps { get; }
    }
}

namespace Usage
{
	internal enum ConversionEvent
	{
		FreeTrialActivation,
		FirstVpnConnection,
		BandwidthLimitReached,
		Purchase,
		Uninstall
	}
}

namespace App.Logging.Levels
{
	/// <summary>
	/// Many session members return ResponseParser&lt;T&gt; rather than a bare value.
	/// TryRefreshToken follows the Try pattern, returning bool and giving its result through an out
	/// string.
	/// </summary>
	internal interface IClientSession : App.Events.IStatusEventSource
	{
		void AddLoginChanged(EventHandler<CertificateErrorEventArgs> handler);

		void RemoveLoginChanged(EventHandler<CertificateErrorEventArgs> handler);

		void AddSessionChanged(EventHandler handler);

		void RemoveSessionChanged(EventHandler handler);

		string GetSessionToken();

		void SetSessionToken(string token);

		App.Features.IFeatureToggle GetFeatureToggle();

		TaggedText GetApiEndpoint();

		void SetApiEndpoint(TaggedText info);

		ResponseParser<DateTime?> GetExpirationDate(TaggedText? info);

		/// <summary>
		/// Both server lookups take a name, but they return different types: Notices2.Notice here
		/// and Credentials2 from GetServerByName.
		/// </summary>
		Notices2.Notice FindServer(string name);

		IpInfo GetIpInfo();

		bool ValidateCredentials(string username, string password);

		ResponseParser<App.Credentials.Credentials2> GetNotificationsAsync();

		ResponseParser<List<NetworkInfo>> GetNetworkInfo(App.Sharing.LinkInfo link);

		ResponseParser<App.Servers.ServerDetails> GetAccountDetailsAsync(string account);

		ResponseParser<BandwidthStats> GetPlanAsync();

		ResponseParser<List<Message>> GetMessagesAsync();

		App.Messaging.ServerMessage SignInAsync(string username, string password);

		void SelectServer(string server);

		void ApplyLicense(string license);

		void SaveCredentials(string credentials);

		void Logout();

		string GetUsername();

		Releases.ReleaseInfo GetReleaseInfo();

		Templates.TemplateConfig GetVpnSettings();

		Certificates.CertificateConfig GetLicenseInfo();

		Archives.ArchiveInfo GetSoftEtherArchive();

		string PostAndReadHeader(string first, string second, bool flag, string third);

		Credentials2 GetServerByName(string name);

		bool IsEmailRegistered(string email);

		bool IsEmailValid(string email);

		bool TryRefreshToken(string first, string second, string third, string fourth, out string result);

		App.Errors.ErrorResponse GetLocations(string filter);

		Subscription GetUserAsync(string user);

		Subscription GetTrialStatusAsync();

		void Notify(object message);

		void Reset();
	}
}

namespace LocationItems
{
    public interface IMultihopItem
    {
        Routes.IServerLocation Multihop { get; }

        System.Windows.Input.ICommand CommandConnect { get; }

        System.Windows.Input.ICommand CommandDelete { get; }

        App.Servers.IServerListVM Parent { get; }

        string DisplayName { get; }
    }
}

namespace SplitTunnelingItems
{
    public interface ISelectableApp : VpnApp.Theme.Contracts.SettingsPage.ISplitTunnelingApplicationInfoVM
    {
        bool Selected { get; set; }
    }
}

namespace App.ConnectionLog
{
	public interface ILogSession
	{
		/// <summary>
		/// global:: sends the lookup to the root Events namespace. The log line arrives through
		/// this real event, while output is switched on asynchronously and off synchronously.
		/// </summary>
		event EventHandler<global::Events.ValueChangedEventArgs> OnAddLine;

		Task EnableLogOutputAsync();

		void DisableLogOutput();

		void StartNewLoggingSession();
	}
}

namespace Dns
{
    /// <summary>
    /// Resolution takes a network id and returns a read-only collection of address strings.
    /// </summary>
    internal interface IHostResolver
    {
        IReadOnlyCollection<string> ResolveHostAddresses(string networkId);
    }
}

namespace IntroItems
{
    public interface IIntroItem
    {
        string Text { get; }

        string Title { get; }
    }
}

namespace Localization
{
	/// <summary>
	/// Languages is a plain string array, and SetLanguage takes one of those strings. Changes are
	/// announced through the paired handler methods.
	/// </summary>
	internal interface ILanguageProvider
	{
		string[] Languages { get; }

		void SetLanguage(string language);

		void AddLanguageChanged(EventHandler handler);

		void RemoveLanguageChanged(EventHandler handler);
	}
}

namespace HardwareIdentity
{
	internal interface IMacAddressProvider
	{
		string GetMacAddress();
	}
}
