/*
 * Declares interface contracts only, each in its own namespace, so that callers can depend on them
 * rather than on concrete classes. Several pair a getter with an event that signals its change,
 * such as IsBusy and BusyChanged. Others are view models that expose ICommand properties for
 * binding. IAuthenticationService and IServerProbe both inherit IStatusEventSource, so one handler
 * on StateChanged can serve either.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using App.Branding;
using App.Common;
using App.Defaults;
using App.Dialogs;
using App.Events;
using App.Favorites;
using App.Navigation.Context;
using App.Servers.Items;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Calmedor.Core;
using Notifications;
using VpnApp.Theme.Contracts.LocationsPage;
using VpnApp.Theme.Contracts.SettingsPage;
using Calmedor.GUI.Core;

namespace App.Updates
{
    /// <summary>
    /// BusyChanged carries plain EventArgs, so a handler has to read IsBusy again to learn the new
    /// value.
    /// </summary>
    internal interface IUpdateService
    {
        /// <summary>
        /// parentWnd defaults to null, so callers may check for updates without passing an
        /// AppSettings instance.
        /// </summary>
        Task CheckForUpdatesAsync(bool interactive, AppSettings parentWnd = null);

        bool IsBusy { get; }

        bool UpdateAvailable { get; }

        event EventHandler BusyChanged;

        event EventHandler<SessionEventArgs> StatusChanged;
    }
}

namespace App.Version
{
    internal interface IAppVersionInfo
    {
        System.Version Version { get; }
    }
}

namespace App.Logging
{
    /// <summary>
    /// Both properties are set-only, so code holding this interface can configure the logger but
    /// cannot read those values back through it.
    /// </summary>
    internal interface ILogConfiguration : ILogger
    {
        IClientServices AppContext { set; }

        bool LogToSentryOnNullLog { set; }
    }
}

namespace App.LogEvents
{
    internal interface ILogSource : ILog
    {
        /// <summary>
        /// The payload is an array, so one raise of the event can deliver several entries at once.
        /// </summary>
        event EventHandler<LogEntry[]> LogEntryAdded;
    }
}

namespace App.Authentication
{
    /// <summary>
    /// Besides the boolean result of Authenticate, implementers expose the inherited StateChanged
    /// event, which carries CertificateErrorEventArgs.
    /// </summary>
    internal interface IAuthenticationService : IStatusEventSource
    {
        bool Authenticate(string ovpn_cfg, string protocol, string host, IDictionary<string, string> form_params, string username, string password);
    }
}

namespace App.TrayIcon
{
    internal interface ITrayNotifier
    {
        /// <summary>
        /// Every parameter after message is optional, so the shortest call passes only the message
        /// text.
        /// </summary>
        void ShowTrayIconMessage(string message, string textToCopy = "", Action onClickAction = null, int timeout = 0);

        /// <summary>
        /// Here the timeout is a nullable int and must always be passed, whereas
        /// ShowTrayIconMessage takes a plain int that defaults to 0.
        /// </summary>
        void ShowCustomBalloon(UIElement content, PopupAnimation animation, int? timeout, bool showOnTop);

        void CloseBalloon();
    }
}

namespace App.Navigation
{
    public interface INavigationCommands
    {
        ICommand CommandLocations { get; }

        ICommand CommandSettings { get; }

        ICommand CommandMain { get; }

        ICommand CommandMessageCenter { get; }

        ICommand CommandIPCheck { get; }

        ICommand CommandUpgrade { get; }
    }
}

namespace App.Messages
{
    public interface IMessageDialogViewModel : INotificationItem
    {
        ICommand CommandClose { get; }

        ICommand CommandOpenLink { get; }

        BitmapSource ImageSource { get; }

        bool DownloadError { get; }
    }
}

namespace App.Login
{
    public interface ILoginViewModel
    {
        string Username { get; set; }

        string Email { get; set; }

        bool HasUsernameError { get; }

        string UsernameError { get; }

        bool HasEmailError { get; }

        string EmailError { get; }

        bool HasEmail { get; }

        bool HasPasswordError { get; }

        string PasswordError { get; set; }

        bool IsBusy { get; }

        ICommand CommandClose { get; }

        ICommand CommandSetCredentials { get; }

        bool ShowInputs { get; }

        bool HasFatalError { get; }

        bool Congratulations { get; }
    }
}

namespace App.Firewall
{
    public interface IFirewallSettings
    {
        bool DisableStealthGuard { get; set; }

        bool FirewallOn { get; set; }

        bool LimitAppsToVpn { get; set; }

        IListScreen LimitAppsToVpnVM { get; }
    }
}

namespace App.Dialogs
{
    public interface IDialogViewModel
    {
        string Text { get; }

        bool CanClose { get; }

        ICommand CommandClose { get; }

        bool IsWarning { get; }
    }
}

namespace App.Diagnostics
{
    /// <summary>
    /// Inherits StateChanged from IStatusEventSource, as IAuthenticationService does.
    /// </summary>
    internal interface IServerProbe : IStatusEventSource
    {
        string GetCountryCode();

        /// <summary>
        /// Upstream and Downstream return nullable ints, so callers must handle the case where no
        /// value is present.
        /// </summary>
        int? Upstream();

        int? Downstream();

        string GetServerName();

        bool IsReachable();

        void Reconnect();

        void CancelConnection();

        void Ping();
    }
}

namespace App.Upgrade
{
    public interface IUpgradePromptViewModel
    {
        ICommand CommandCta { get; }

        ICommand CommandUpgradeNow { get; }

        ICommand CommandBack { get; }

        bool IsBusy { get; }
    }
}

namespace App.Geo
{
    /// <summary>
    /// Combines the name, favourite and default contracts, so one item can be handled through any
    /// of those views.
    /// </summary>
    public interface ILocationItemViewModel : INamedItem, IFavoritable, IHasDefault
    {
        object Flag { get; }

        string NetworkInfoDisplayName { get; }

        string NetworkInfoDescription { get; }

        bool HasNetworkInfoDescription { get; }

        bool IsUpgradeNetworkInfo { get; }

        bool IsCustomNetworkInfo { get; }

        bool IsUnlimitedFree { get; }

        bool IsLabelBold { get; }

        bool IsLabelBestEffort { get; }

        bool IsLabelPreferred { get; }

        bool IsFlagVisible { get; }

        bool IsGroup { get; }

        bool IsExpanded { get; }

        bool ShowSeparator { get; }

        bool IsDefaultOrChildIsDefault { get; }

        string PingAsString { get; }

        PingQuality PingQuality { get; }

        /// <summary>
        /// Ping is nullable, so consumers must handle a null Ping alongside the PingAsString and
        /// PingQuality values.
        /// </summary>
        long? Ping { get; }

        /// <summary>
        /// Clone returns the interface type, so callers receive a copy they can use without knowing
        /// the concrete class.
        /// </summary>
        ILocationItemViewModel Clone();
    }
}

namespace App.ConnectionStatus
{
    internal interface IConnectionStatusViewModel
    {
        event EventHandler<NoDataReason> NoDataReasonRaised;

        event EventHandler<ServerSnapshot> ConnectionInfoChanged;

        /// <summary>
        /// retryCount defaults to 0 when a caller leaves it out.
        /// </summary>
        void SetConnectionState(bool upgrade_not_required, bool need_to_login_for_ssu_3_dot_8_up, int retryCount = 0);

        void Cancel();

        void RetryReachApi();
    }
}

namespace App.Advertising
{
    public interface IAdvertisementViewModel
    {
        bool IsBusy { get; }

        string AdvertiseMessage { get; }

        ICommand CommandStartNow { get; }

        ICommand CommandBack { get; }
    }
}

namespace App.SplitTunneling
{
    /// <summary>
    /// Extends INotifyPropertyChanged, so bound views can refresh when properties such as
    /// SelectedApp change.
    /// </summary>
    public interface ISplitTunnelingViewModel : INotifyPropertyChanged, IAddRemoveCommands
    {
        ObservableCollection<ISplitTunnelingApplicationInfoVM> Apps { get; }

        /// <summary>
        /// SelectedApp is typed object rather than the element type of Apps, so the setter accepts
        /// any value.
        /// </summary>
        object SelectedApp { get; set; }
    }
}

namespace App.Favorites
{
    public interface IFavoritable
    {
        bool IsFavorite { get; }
    }
}

namespace App.Dispatch
{
    internal interface IUiDispatcher
    {
        event EventHandler ShutdownStarted;

        void Shutdown();

        void Invoke(Action action);

        /// <summary>
        /// The generic Invoke returns the delegate's result to the caller.
        /// </summary>
        T Invoke<T>(Func<T> func);

        void BeginInvoke(Action action);

        /// <summary>
        /// This overload returns void, so the result of func cannot be obtained through this
        /// signature.
        /// </summary>
        void BeginInvoke<T>(Func<T> func);
    }
}

namespace App.Promotion
{
    /// <summary>
    /// Extends IDialogViewModel, so a promotion view model can be used anywhere a dialog view model
    /// is expected.
    /// </summary>
    public interface IPromotionViewModel : IDialogViewModel
    {
        string CtaText { get; }

        ICommand CtaCommand { get; }
    }
}

namespace App.MessageCenter
{
    public interface IMessageCenterViewModel
    {
        bool IsBusy { get; }

        ICommand CommandDeleteSelectedMessage { get; }

        ICommand CommandMarkAllRead { get; }

        ICommand CommandBack { get; }

        ObservableCollection<INotificationItem> Messages { get; }

        /// <summary>
        /// SelectedMessageIsNull is get-only and sits beside the settable SelectedMessage below.
        /// </summary>
        bool SelectedMessageIsNull { get; }

        bool ShowBackPanel { get; }

        bool ShowMarkAllRead { get; }

        bool CanCommandBack { get; }

        string BackPanelTitle { get; }

        bool CanDeleteSelectedMessage { get; }

        INotificationItem SelectedMessage { get; set; }
    }
}

namespace App.Events
{
    /// <summary>
    /// Both IAuthenticationService and IServerProbe inherit this event, so one subscriber signature
    /// works for either source.
    /// </summary>
    internal interface IStatusEventSource
    {
        event EventHandler<CertificateErrorEventArgs> StateChanged;
    }
}
