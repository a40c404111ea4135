/*
 * Backs a support request form: it holds the email, message, ticket type and option flags, and on
 * submit builds a SupportRequest and passes it to SupportClient.SubmitAsync, with itself as the
 * progress sink. Progress reports arrive through ProgressChanged, which updates the status text
 * and percentage. The Submitting flag brackets the send: setting it true raises SubmittingChanged,
 * and the task continuation clears it, which raises Submitted, before a cancelled, error or
 * success message is shown. Cancel stops a running send through its token, or closes the window
 * with a false dialog result when nothing is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using App.Localization;
using Calmedor.Common.GUI;
using Calmedor.Configuration;
using Calmedor.Localization;
using Calmedor.Services;
using System.Threading;
using Calmedor.ComLib;
using Calmedor.Common.Localization;

namespace ContactSupport
{
	internal class SupportTicketViewModel : LocalizedComponentBase, IAsyncProgress, ISubmittingState
	{
		private string StatusText;
		/// <summary>
		/// A new source is created for each submission in OnSubmit, and OnCancel cancels it only
		/// while Submitting is true.
		/// </summary>
		private CancellationTokenSource Cancelling;
		private bool Submitting_;
		private bool CanChangeTicketType_;
		private bool SendLogs_;
		private string Email_;
		private bool AdvancedDiagnostics_;
		private int Progress_;
		private string ExtraStatusText;
		private string Message_;
		private SupportTicketType TicketType_;

		public event EventHandler SubmittingChanged;
		public event EventHandler Submitted;

		public string Subject { private get; set; }

		public ICommand CommandSubmit { get; }
		public ICommand CommandAssistant { get; }
		public ICommand CommandCancel { get; }

		public string Email => Email_;
		public string Message => Message_;

		public Enum TicketType
		{
			get => TicketType_;
			set
			{
				// Only SupportTicketType values are accepted; any other boxed enum makes this cast
				// throw.
				TicketType_ = (SupportTicketType)value;
				RaisePropertyChanged(nameof(TicketType));
			}
		}

		public IEnumerable AvailableTicketTypes => new EnumItemsSource(typeof(SupportTicketType)).GetItems();

		public virtual bool Submitting
		{
			get => Submitting_;
			private set
			{
				// The events fire only when SetProperty reports a change. Setting the same value
				// twice raises nothing.
				if (SetProperty(ref Submitting_, value))
				{
					if (value)
						SubmittingChanged?.Invoke(this, EventArgs.Empty);
					else
						Submitted?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public virtual string SubmitStatus
		{
			get => StatusText;
			private set => SetProperty(ref StatusText, value);
		}

		public string SubmitStatusExtra
		{
			get => ExtraStatusText;
			private set => SetProperty(ref ExtraStatusText, value);
		}

		public int Progress
		{
			get => Progress_;
			private set => SetProperty(ref Progress_, value);
		}

		public bool CanChangeTicketType
		{
			get => CanChangeTicketType_;
			set => SetProperty(ref CanChangeTicketType_, value);
		}

		public bool SendLogs
		{
			get => SendLogs_;
			set => SetProperty(ref SendLogs_, value);
		}

		public bool AdvancedDiagnostics
		{
			get => AdvancedDiagnostics_;
			set => SetProperty(ref AdvancedDiagnostics_, value);
		}

		/// <summary>
		/// Advanced diagnostics are offered only when no Subject was preset and the settings allow
		/// connecting.
		/// </summary>
		public bool CanRunAdvancedDiagnostics => Subject == null && Context.AppSettings.Settings.ConnectManager.CanConnect;

		private void OnCancel(Window window)
		{
			if (Submitting)
			{
				SubmitStatus = ResourceNames.UI_ContactSupportWindow_Cancelling.ToString();
				Cancelling.Cancel();
			}
			else
				window.DialogResult = false;
		}

		private void OnSubmit()
		{
			bool advancedDiagnostics;

			// Rechecking here means a checked AdvancedDiagnostics box is ignored when the option
			// is unavailable.
			if (CanRunAdvancedDiagnostics)
			{
				advancedDiagnostics = AdvancedDiagnostics;
			}
			else
			{
				advancedDiagnostics = false;
			}

			if (advancedDiagnostics)
			{
				// Advanced diagnostics need a Disconnected state. Otherwise the user is warned and
				// the method returns before Submitting is set, so nothing is sent.
				if (Context.ConnectManager.State != ConnectionState.Disconnected)
				{
					Context.GetMessageBoxHost().ShowMessageBoxDialog(ResourceNames.UI_ContactSupportWindow_AdvancedDiagnosticsEnsureNoVPN, ResourceNames.ContactSupportWindow_AdvancedDiagnostics, MessageBoxButton.OK, MessageBoxImage.Warning, false, null, null);
					return;
				}
				else
				{
					var result = Context.GetMessageBoxHost().ShowMessageBoxDialog(ResourceNames.UI_ContactSupportWindow_ConfirmAdvancedDiagnostics, ResourceNames.ContactSupportWindow_AdvancedDiagnostics, MessageBoxButton.OKCancel, MessageBoxImage.Question, false, null, null);
					if (result != MessageBoxResult.OK)
					{
						return;
					}

					SubmitStatusExtra = ResourceNames.ContactSupport_AdvancedDiagExtraStatus.ToString();
				}
			}
			else
			{
				SubmitStatusExtra = ResourceNames.ContactSupport_ExtraStatus.ToString();
			}

			this.Submitting = true;

			Cancelling = new CancellationTokenSource();

			var submitter = new SupportClient(this.Context);
			var request = new SupportRequest
			{
				Email = Email,
				Subject = Subject,
				Message = Message,
				SendLogs = SendLogs,
				TicketType = TicketType_,
				AdvancedDiagnostics = advancedDiagnostics,
			};

			// The continuation runs for every outcome. It clears Submitting first, so Submitted
			// fires before the result message box appears.
			submitter.SubmitAsync(request, Cancelling.Token, this).ContinueWith(t =>
			{
				this.Submitting = false;

				if (t.IsCanceled)
				{
					Context.GetMessageBoxHost().ShowMessageBox(ResourceNames.UI_ContactSupportWindow_SubmittingCancelled, ResourceNames.Common_Notice, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
				else if (t.IsFaulted)
				{
					// Handle with an always-true predicate marks every inner exception as handled.
					// The user sees only a generic error.
					t.Exception.Handle(e => true);
					Context.GetMessageBoxHost().ShowMessageBox(ResourceNames.UI_ContactSupportWindow_SubmittingError, ResourceNames.Common_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				else
				{
					Context.GetMessageBoxHost().ShowMessageBox(ResourceNames.UI_ContactSupportWindow_SubmittingSuccess, ResourceNames.Common_Notice, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
			});
		}

		/// <summary>
		/// Progress callback for the IAsyncProgress passed to SubmitAsync. A null statusText keeps
		/// the previous status, so ProgressChanged(50, null) updates only Progress.
		/// </summary>
		public void ProgressChanged(int progress, string statusText)
		{
			if (statusText != null)
				SubmitStatus = statusText;

			Progress = progress;
		}
	}
}
