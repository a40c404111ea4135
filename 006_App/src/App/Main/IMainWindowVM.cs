/*
 * Main window view-model contract the view binds to. It reports connection state, the selected
 * server, the IP address and account details, along with notification and message flags. It also
 * exposes the commands behind the window's buttons. Because it extends INotifyPropertyChanged,
 * implementers must raise PropertyChanged for these read-only values, or bindings will not
 * refresh.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using App.Dialogs;
using App.Navigation;
using App.Progress;
using App.Support;

namespace App.Main
{
    public interface IMainWindowVM : INotifyPropertyChanged
    {
        bool ShowTrafficMeter { get; }
        bool IsUnlimitedFreeServerSelected { get; }
        bool TrialEndsSoon { get; }
        bool ShowLogo { get; }
        bool ShowPlanExpiredNotification { get; }
        bool HasSettingsExclamation { get; }
        bool HasLabExclamation { get; }
        bool ThereAreLabFeatures { get; }
        ICommand CommandUnlimitedFreeClick { get; }
        ICommand CommandTrialEndsSoonClick { get; }
        ICommand CommandPlanExpiredClick { get; }
        /// <summary>
        /// This is the only property the view may write; every other member is read-only.
        /// </summary>
        bool ShowRateConnection { get; set; }
        ICommand CommandRateShowFeedback { get; }
        ICommand CommandRateShowReview { get; }
        ICommand CommandConnectDisconnect { get; }
        ICommand CommandBecomePro { get; }
        bool CanConnectDisconnect { get; }
        bool IsBusy { get; }
        bool UpdatingIP { get; }
        bool IsWarningNotification { get; }
        bool HasNotification { get; }
        bool IsInstallingSoftEtherVpnDriver { get; }
        bool HasUnreadMessages { get; }
        bool HasFaMessage { get; }
        /// <summary>
        /// Count that accompanies the HasUnreadMessages flag.
        /// </summary>
        int UnreadMessagesCount { get; }
        string IPAddress { get; }
        string SelectedServerDisplayName { get; }
        string SelectedServerTooltip { get; }
        bool ShowSelectedServerTooltip { get; }
        Uri SelectedServerFlag { get; }
        /// <summary>
        /// Raw state type from Calmedor.ComLib, exposed alongside the separate IsConnected and
        /// IsDisconnected flags.
        /// </summary>
        Calmedor.ComLib.ConnectionState ConnectionState { get; }
        bool IsConnected { get; }
        bool IsDisconnected { get; }
        bool FastActive { get; }
        Uri CountryFlag { get; }
        string ConnectionStateText { get; }
        string ConnectionTime { get; }
        string AccountType { get; }
        string UpgradeButtonText { get; }
        /// <summary>
        /// Child view-models the window hosts for the current notification, traffic display,
        /// navigation and the FaMessage alert.
        /// </summary>
        IDialogViewModel CurrentNotificationVM { get; }
        IProgressIndicator TrafficIndicatorVM { get; }
        INavigationCommands NavigationVM { get; }
        IAlertMessage FaMessageVM { get; }
    }
}
