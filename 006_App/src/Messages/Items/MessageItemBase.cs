/*
 * Base class for message list entries. It wraps one expiring message, exposes its title, read
 * state and permissions for binding, and offers two ways to mark it read. MarkAsRead sets the flag
 * and notifies the client session in the background. ToggleBlocked also records the message id in
 * the saved settings' dismissed list before making its session call. Both raise change
 * notifications afterwards so bound views refresh.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using App.Commands;
using App.Localization.Components;
using App.Logging.Entries;
using App.Navigation.Context;
using StringResources = ResourceLoader.StringResources;

namespace Messages.Items
{
	abstract class MessageItemBase : LocalizedComponent, Notifications.INotificationItem
	{
		bool isChecked;
		readonly ICommand markReadCommand;
		readonly ExpiringMessage message;

		protected MessageItemBase(ExpiringMessage message, IClientServices services) : base(
				services)
		{
			this.message = message;
			markReadCommand = new RelayCommand(OnMarkRead, null);
		}

		public ICommand CommandMarkRead
		{
			get
			{
				return markReadCommand;
			}
		}

		internal ExpiringMessage GetMessage()
		{
			return message;
		}

		public string Title
		{
			get
			{
				return GetMessage().GetChannel().Title;
			}
		}

		public bool IsRead
		{
			get
			{
				return GetMessage().Message.IsRead;
			}
		}

		public MessageStatus GetStatus()
		{
			return GetMessage().GetChannel().State;
		}

		/// <summary>
		/// Being already read, not being markable, or being in Unknown status each block marking.
		/// For example, an unread, markable message in Unknown status still returns false.
		/// </summary>
		public bool CanMarkRead
		{
			get
			{
				if(IsRead)
					return false;
				if(!GetMessage().Message.CanMarkRead)
					return false;
				return !IsUnknown;
			}
		}

		public bool CanDelete
		{
			get
			{
				return GetMessage().Message.CanDelete;
			}
		}

		public bool IsUnknown
		{
			get
			{
				return GetStatus() == MessageStatus.Unknown;
			}
		}

		public virtual string RawText
		{
			get
			{
				return string.Empty;
			}
		}

		public bool IsChecked
		{
			get
			{
				return isChecked;
			}
			set
			{
				base.SetProperty(ref isChecked, value, StringResources.GetString(9894), null);
			}
		}

		public void RaiseReadChanged()
		{
			RaisePropertyChanged(StringResources.GetString(9878));
			RaisePropertyChanged(StringResources.GetString(9916));
		}

		/// <summary>
		/// Only adds to the dismissed list and never removes from it; a repeated call finds the id
		/// and returns before touching the message. Settings are saved before the session call is
		/// queued, so the dismissal persists whatever that call does.
		/// </summary>
		public void ToggleBlocked()
		{
			var configuration = Context.AppSettings;
			if(configuration.Settings.DismissedMessages.Contains(GetMessage().Message.Id))
				return;
			GetMessage().Message.IsRead = true;
			configuration.Settings.DismissedMessages.Add(GetMessage().Message.Id);
			configuration.Save();
			Task.Run(() => ApplyInSession());
			RaiseReadChanged();
		}

		/// <summary>
		/// Unlike ToggleBlocked, this writes nothing to settings, so the read flag set here lives
		/// only in the message object.
		/// </summary>
		public void MarkAsRead()
		{
			if(GetMessage().Message.IsRead)
				return;
			if(!GetMessage().Message.CanMarkRead)
				return;
			GetMessage().Message.IsRead = true;
			Task.Run(() => SelectInSession());
			RaiseReadChanged();
		}

		void OnMarkRead(object parameter)
		{
			MarkAsRead();
		}

		void ApplyInSession()
		{
			Context.GetClientSession()
					.ApplyLicense(GetMessage().Message.Id);
		}

		void SelectInSession()
		{
			Context.GetClientSession()
					.SelectServer(GetMessage().Message.Id);
		}
	}
}
