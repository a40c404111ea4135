/*
 * Runs a message list for a connection: the constructor subscribes to the message feed and starts
 * loading messages, then wraps each feed message in an item type chosen by its status flags. It
 * can then select one item by id. The selected item drives the back-panel and delete properties.
 * Read-state changes on items and messages added to the feed re-raise ShowMarkAllRead. Deleting
 * sends the item's message args to the feed and drops the item, and Dispose unsubscribes from the
 * feed.
 */
using Calmedor.Common.GUI;
using Calmedor.Localization;
using Messaging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MessageCenterViewModels
{
	internal abstract class MessageCenterViewModel : ViewModelBase
	{
		private bool isBusy;
		private object selectedMessage;

		private readonly ICommand commandDeleteSelectedMessage;
		private readonly ICommand commandMarkAllRead;
		private readonly ICommand commandSelectMessage;

		private readonly ObservableCollection<IClosableViewModel> messages;

		protected MessageCenterViewModel(IConnectionViewModel context, object e) : base(context)
		{
			// The view shows as busy from the start until NavigateMessage's finally block clears
			// IsBusy.
			isBusy = true;

			messages = new ObservableCollection<IClosableViewModel>();

			commandSelectMessage = new ActionCommand(OnCommandSelectMessage, null);
			commandDeleteSelectedMessage = new ActionCommand(OnCommandDeleteSelectedMessage, null);
			commandMarkAllRead = new ActionCommand(OnCommandMarkAllRead, null);

			MessageFeed.AddMessageAdded(OnMessageAdded);

			// The returned task is not awaited, so the constructor returns while loading
			// continues; e is used as a message id only when it is a string.
			NavigateMessage(e as string);
		}

		public ICommand CommandDeleteSelectedMessage => commandDeleteSelectedMessage;

		public ICommand CommandMarkAllRead => commandMarkAllRead;

		private ICommand CommandSelectMessage => commandSelectMessage;

		private bool IsSpecialMessageSelected => SelectedMessage is SpecialMessageItem;

		private IMessageFeed MessageFeed => (IMessageFeed)((AppContext)Context).MessageCenter;

		public bool IsBusy
		{
			get => isBusy;
			private set => SetProperty(ref isBusy, value);
		}

		public ObservableCollection<IClosableViewModel> Messages => messages;

		public bool SelectedMessageIsNull => SelectedMessage == null;

		/// <summary>
		/// Shown in list view, when nothing is selected, or when a special item is open; any other
		/// selected item hides it.
		/// </summary>
		public bool ShowBackPanel => SelectedMessageIsNull || IsSpecialMessageSelected;

		/// <summary>
		/// False on an empty list; otherwise it needs at least one unread item that can be marked
		/// read, while nothing is selected.
		/// </summary>
		public bool ShowMarkAllRead => ShowBackPanel && SelectedMessageIsNull && Messages.Any(e => !e.IsRead && e.CanMarkRead);

		public string BackPanelTitle
		{
			get
			{
				if (IsSpecialMessageSelected)
				{
					return SelectedMessage.Title;
				}

				return ResourceNames.MessageCenter_Title.ToString();
			}
		}

		public bool CanDeleteSelectedMessage
		{
			get
			{
				if (SelectedMessage is IClosableViewModel message)
				{
					return message.CanDelete;
				}

				return false;
			}
		}

		public IClosableViewModel SelectedMessage
		{
			get => (IClosableViewModel)selectedMessage;
			private set => SetProperty(ref selectedMessage, value);
		}

		protected override void OnCommandBack()
		{
			// Leaving a special item returns to the list by clearing the selection instead of
			// navigating away.
			if (SelectedMessage is SpecialMessageItem)
			{
				CommandSelectMessage.Execute(null);
			}
			else 
			{
				base.OnCommandBack();
			}
		}

		private async Task NavigateMessage(string navigateMessageId)
		{
			try
			{
			await MessageFeed.LoadMessagesAsync();

			var appContext = (AppContext)((IConnectionViewModel)BaseWindowVM).Context;

			// Messages with no flags are skipped. Unknown becomes a context item and Command a
			// command action bound to the select command. Information or Special becomes a special
			// item only when IsSpecial is set.
			foreach (var message in MessageFeed.Messages)
			{
				var flags = message.GetFlags();

				if (flags == null)
				{
					continue;
				}

				IMessageEntry newMessage;

				switch (flags.Status)
				{
					case MessageStatus.Unknown:
						newMessage = new MessageWithContextItem(message, appContext);
						break;
					case MessageStatus.Command:
						newMessage = new CommandMessageAction(message, CommandSelectMessage, appContext);
						break;
					case MessageStatus.Information:
					case MessageStatus.Special:
						if (!flags.IsSpecial)
						{
							continue;
						}

						newMessage = new SpecialMessageItem(message, appContext);
						break;
					default:
						// A status outside the handled values is left out of the list so the
						// remaining messages are still listed.
						continue;
				}

				((NpcObject)newMessage).PropertyChanged += OnItemPropertyChanged;

				// Each added item is subscribed so its IsRead changes refresh ShowMarkAllRead;
				// RemoveMessage unsubscribes it.
				Messages.Add((IClosableViewModel)newMessage);
			}

			RaisePropertyChanged(nameof(ShowMarkAllRead));
			}
			finally
			{
				// Runs even when loading throws; the exception still propagates, so the id lookup
				// below is skipped.
				IsBusy = false;
			}

			if (!string.IsNullOrEmpty(navigateMessageId))
			{
				// Runs after the list is filled; no matching id leaves the selection null.
				SelectedMessage = (IClosableViewModel)Messages.OfType<IMessageEntry>().FirstOrDefault(x => x.GetMessageArgs().Message.Id == navigateMessageId);
			}
		}

		protected virtual void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!string.Equals(e.PropertyName, nameof(IClosableViewModel.IsRead), StringComparison.Ordinal))
			{
				return;
			}

			RaisePropertyChanged(nameof(ShowMarkAllRead));
		}

		private void OnMessageAdded(object s, MessageEventArgs e)
		{
			RaisePropertyChanged(nameof(ShowMarkAllRead));

			var messages = Messages
				.Cast<IMessageEntry>();

			foreach (var message in messages)
			{
				// Only the first item whose args equal the event's args is refreshed.
				if (message.GetMessageArgs() == e)
				{
					message.Refresh();
					break;
				}
			}
		}

		protected void RemoveMessage(IMessageEntry message)
		{
			if (message is null)
			{
				return;
			}

			// Items that cannot be deleted stay in the list and nothing is sent to the feed.
			if (!message.CanDelete)
			{
				return;
			}

			((NpcObject)message).PropertyChanged -= OnItemPropertyChanged;

			// The feed is told about the deletion before the item leaves the list.
			MessageFeed.SendMessage(message.GetMessageArgs());

			Messages.Remove((IClosableViewModel)message);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (disposing)
			{
				MessageFeed.RemoveMessageAdded(OnMessageAdded);
			}
		}

		private void OnCommandDeleteSelectedMessage(object sender)
		{
			RemoveMessage((IMessageEntry)SelectedMessage);
		}

		private void OnCommandMarkAllRead(object sender)
		{
			// Items flagged IsUnknown are skipped; every other item is marked read through
			// IMessageEntry.
			foreach (var message in Messages.Where(x => !x.IsUnknown))
			{
				((IMessageEntry)message).MarkAsRead();
			}
		}

		private void OnCommandSelectMessage(object sender)
		{
			SelectedMessage = null;
		}
	}
}
