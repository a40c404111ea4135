/*
 * Backs a support contact dialog. The user fills in email, message, ticket type and diagnostics
 * options, and the submit command packs them into a SupportTicket that SupportCommand sends. While
 * the send runs, the instance is its progress reporter and turns ProgressChanged calls into status
 * text or a progress value. Submitting raises start and end events around the send. A
 * CancellationTokenSource made on each submit is shared with the cancel command, which either
 * cancels that send or closes the window. SubmitDone runs once the send task ends in any state,
 * clears Submitting and shows one of three message boxes.
 */
using App.ContactSupport;
using App.Localization.Components;
using App.Reporting;
using Client.SupportDiagnostics;
using EnumBinding;
using Calmedor.Common.Localization;
using Calmedor.ComLib;
using Calmedor.Localization;
using Calmedor.Services;
using SupportTickets;
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ContactSupport
{
    internal class ContactSupportViewModel : LocalizedComponent, IProgressReporter, ISupportTicket
    {
        #region Local Properties

        private object _submitStatus;
        /// <summary>
        /// Made anew on each submit; CancelRequested touches it only while Submitting is true.
        /// </summary>
        private CancellationTokenSource _submitCancel;
        private bool _isSubmitting;
        private bool _canChangeTicketType;
        private SupportTicketType _ticketType;
        private bool _sendLogs;
        private bool _advancedDiagnostics;
        /// <summary>
        /// Email, Message and the status texts are kept as object and cast back to string on read;
        /// only strings reach them through their setters, so the casts hold.
        /// </summary>
        private object _email;
        /// <summary>
        /// Holds the value written through Subject; while it is non-null, advanced diagnostics
        /// cannot run.
        /// </summary>
        private string _assistantData;
        private object _message;
        private readonly ICommand _submitCommand;
        private readonly ICommand _assistantCommand;
        private readonly ICommand _cancelCommand;
        private object _submitStatusExtra;
        private int _progress;

        #endregion

        /// <summary>
        /// A ticket of any type with logs attached; submit sends it, cancel stops a running send
        /// or closes the window it gets.
        /// </summary>
        public ContactSupportViewModel(App.Navigation.Context.IClientServices context) : base(context)
        {
            // The ticket type may be changed and logs are sent unless a caller turns these off.
            _canChangeTicketType = true;
            _sendLogs = true;
            _submitCommand = new App.Commands.RelayCommand(o => SubmitRequested());
            // The command parameter must be the dialog's Window; the cast throws for anything
            // else.
            _cancelCommand = new App.Commands.RelayCommand(o => CancelRequested((Window)o));
        }

        #region Events

        public event EventHandler SubmittingStarted;
        public event EventHandler SubmittingEnded;

        #endregion

        public ICommand CommandSubmit => _submitCommand;
        public ICommand CommandAssistant => _assistantCommand;
        public ICommand CommandCancel => _cancelCommand;
        public string Email
        {
            get => (string)_email;
            set => SetProperty(ref _email, value);
        }

        public string Message
        {
            get => (string)_message;
            set => SetProperty(ref _message, value);
        }

        public string Subject
        {
            private get => _assistantData;
            set => _assistantData = value;
        }

        public Enum TicketType
        {
            get => _ticketType;
            set
            {
                // Any enum other than SupportTicketType makes this cast throw, and the change
                // notice is raised even when the value is the same.
                _ticketType = (SupportTicketType)value;
                RaisePropertyChanged(nameof(TicketType));
            }
        }

        public IEnumerable AvailableTicketTypes
        {
            get
            {
                // A new list of the enum's values is built on each read.
                return new EnumValuesExtension(typeof(SupportTicketType)).ProvideValue();
            }
        }

        public virtual bool Submitting
        {
            get => _isSubmitting;
            private set
            {
                // The start and end events fire only when SetProperty reports a change, so setting
                // the same value twice raises nothing.
                if (SetProperty(ref _isSubmitting, value))
                {
                    if (value)
                        SubmittingStarted?.Invoke(this, EventArgs.Empty);
                    else
                        SubmittingEnded?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public virtual string SubmitStatus
        {
            get => (string)_submitStatus;
            private set => SetProperty(ref _submitStatus, value);
        }

        public string SubmitStatusExtra
        {
            get => (string)_submitStatusExtra;
            private set => SetProperty(ref _submitStatusExtra, value);
        }

        public int Progress { get => _progress; private set => SetProperty(ref _progress, value); }

        public bool CanChangeTicketType
        {
            get => _canChangeTicketType;
            set => SetProperty(ref _canChangeTicketType, value);
        }

        public bool SendLogs
        {
            get => _sendLogs;
            set => SetProperty(ref _sendLogs, value);
        }

        public bool AdvancedDiagnostics
        {
            get => _advancedDiagnostics;
            set => SetProperty(ref _advancedDiagnostics, value);
        }

        public bool CanRunAdvancedDiagnostics
        {
            get
            {
                // With Subject null and ServerDetails.CanConnect true this yields true; any
                // subject makes it false, whatever AdvancedDiagnostics holds.
                return (Subject == null && Context.AppSettings.Settings.ServerDetails.CanConnect);
            }
        }

        private void CancelRequested(Window e)
        {
            if (Submitting)
            {
                SubmitStatus = ResourceNames.UI_ContactSupportWindow_Cancelling.ToString();
                // Only requests cancellation; SubmitDone later clears Submitting and reports the
                // outcome.
                _submitCancel.Cancel();
            }
            else
            {
                // In WPF, setting DialogResult closes a window shown with ShowDialog.
                e.DialogResult = false;
            }
        }

        private void SubmitRequested()
        {
            // Diagnostics run only when they are both allowed and ticked; otherwise the ticket
            // goes with AdvancedDiagnostics false.
            bool runDiagnostics = CanRunAdvancedDiagnostics && AdvancedDiagnostics;

            if (runDiagnostics)
            {
                // Any state other than Disconnected stops the submit with a warning, and nothing
                // is sent.
                if (Context.ConnectManager.GetConnectionState() != ConnectionState.Disconnected)
                {
                    Context.GetWindowDialogs().ShowMessageBoxDialog(
                        ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsEnsureNoVPN,
                        ResourceNames.ContactSupportWindow_AdvancedDiagnostics,
                        MessageBoxButton.OK, MessageBoxImage.Exclamation, false, null, null);
                    return;
                }

                // Closing the confirmation with anything but OK also leaves without sending.
                if (Context.GetWindowDialogs().ShowMessageBoxDialog(
                    ResourceNames.UI_ContactSupportWindow_ConfirmAdvancedDiagnostics,
                    ResourceNames.ContactSupportWindow_AdvancedDiagnostics,
                    MessageBoxButton.OKCancel, MessageBoxImage.Question, false, null, null) != MessageBoxResult.OK)
                    return;

                SubmitStatusExtra = ResourceNames.ContactSupport_AdvancedDiagExtraStatus.ToString();
            }
            else
                SubmitStatusExtra = ResourceNames.ContactSupport_ExtraStatus.ToString();

            // Set before the send so that SubmittingStarted fires and the cancel command switches
            // from closing the window to cancelling.
            this.Submitting = true;

            // Its token goes to SendAsync, tying this send to the cancel command.
            this._submitCancel = new CancellationTokenSource();

            SupportTicket submitModel = new SupportTicket();
            submitModel.Email = Email;
            submitModel.SetSubject(Subject);
            submitModel.Message = Message;
            submitModel.SetUrgent(SendLogs);
            submitModel.TicketType = _ticketType;
            submitModel.AdvancedDiagnostics = runDiagnostics;

            // The instance passes itself as reporter; ContinueWith runs SubmitDone whether the
            // task succeeds, faults or is cancelled.
            new SupportCommand(Context).SendAsync(submitModel, _submitCancel.Token, this)
                .ContinueWith(SubmitDone);
        }

        public void ProgressChanged(int value, string status)
        {
            // ProgressChanged(40, null) sets Progress to 40; ProgressChanged(40, "Uploading")
            // changes only SubmitStatus and leaves Progress as it was.
            if(status != null)
                this.SubmitStatus = status;
            else
                this.Progress = value;
        }

        private void SubmitDone(Task task)
        {
            // Cleared first so that SubmittingEnded fires and the cancel command closes the window
            // again.
            Submitting = false;

            // A task ended by cancellation reports IsCanceled rather than IsFaulted, so it gets
            // the notice and not the error box.
            if (task.IsCanceled)
            {
                Context.GetWindowDialogs().ShowMessageBox(ResourceNames.UI_ContactSupportWindow_SubmittingCancelled, ResourceNames.Common_Notice,
                        MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if(task.IsFaulted)
            {
                // Handle returning true for every inner exception marks them all as observed, so
                // none is rethrown or reported as unobserved; the user sees only the generic error
                // box.
                task.Exception.Handle(x => true);
                Context.GetWindowDialogs().ShowMessageBox(ResourceNames.UI_ContactSupportWindow_SubmittingError, ResourceNames.Common_Error, 
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                Context.GetWindowDialogs().ShowMessageBox(ResourceNames.UI_ContactSupportWindow_SubmittingSuccess, ResourceNames.Common_Notice,
                        MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
