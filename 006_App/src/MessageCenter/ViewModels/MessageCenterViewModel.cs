/*
 * Backs a message center screen: it loads the current messages into a bindable list of item
 * wrappers, tracks which one is selected, and offers commands to clear the selection, delete the
 * selected item and mark messages read. The constructor registers for message-added events and
 * starts the load without waiting for it, so IsBusy starts true and is cleared only when loading
 * ends. Panel visibility and the title are worked out from the selection and the list. They are
 * refreshed by raising a change for every property whenever an item's read state changes or the
 * message center reports a message. Dispose removes the handler added in the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using App.Commands;
using App.Logging.Entries;
using App.Shell;
using Calmedor.Localization;
using Messages.Formatted;
using Messages.Images;
using Messages.Items;
using Messages.Standard;
using Notifications;
using Navigation.Base;

namespace MessageCenter.ViewModels
{
    internal abstract class MessageCenterViewModel : BackCommandViewModel
    {
        /// <summary>
        /// Starts true because the load begins in the constructor and only its finally block clears
        /// it.
        /// </summary>
        private bool _isBusy = true;
        /// <summary>
        /// Held as object; the SelectedMessage getter casts it back to INotificationItem.
        /// </summary>
        private object _selectedMessage;

        protected MessageCenterViewModel(INavigationService parentVm, object eventArgsObject) : base(parentVm)
        {
            Messages = new ObservableCollection<INotificationItem>();
            SendCommand = new RelayCommand(CommandSendInternal, null);
            CommandDeleteSelectedMessage = new RelayCommand(CommandDeleteSelectedMessageInternal, null);
            CommandMarkAllRead = new RelayCommand(CommandMarkAllReadInternal, null);
            // Paired with the removal in Dispose; without that removal the message center would
            // keep a handler pointing at this view model.
            Context.MessageCenter.AddMessageAddedHandler(MessagesOnMessagesUpdated);

            var messageId = eventArgsObject as string; //Stores the message id to navigate to.
            // The returned task is not awaited, so the constructor finishes before the messages
            // are loaded and the requested message is selected.
            NavigateMessageId(messageId);
        }

        private bool IsBbCodeMessageSelected
        {
            get { return SelectedMessage is BbCodeMessageItem; }
        }

        public ICommand CommandDeleteSelectedMessage { get; private set; }
        public ICommand CommandMarkAllRead { get; private set; }

        /// <summary>
        /// Clears the selection; it is also handed to each image preview item, so an image view can
        /// lead back to the list.
        /// </summary>
        private ICommand SendCommand { get; set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set { SetProperty(ref _isBusy, value); }
        }

        public ObservableCollection<INotificationItem> Messages { get; private set; }

        public bool SelectedMessageIsNull
        {
            get { return SelectedMessage == null; }
        }

        public bool ShowBackPanel
        {
            // False only when a selected item is not a BbCode item, for example a plain or image
            // item.
            get { return SelectedMessageIsNull || IsBbCodeMessageSelected; }
        }

        public bool ShowMarkAllRead
        {
            // Example: with nothing selected and one unread item whose CanMarkRead is true, this
            // is true; selecting any item makes it false.
            get { return ShowBackPanel && SelectedMessageIsNull && Messages.Any(x => x.IsRead == false && x.CanMarkRead); }
        }

        public string BackPanelTitle
        {
            get
            {
                if (IsBbCodeMessageSelected)
                {
                    return this.SelectedMessage.Title;
                }

                return ResourceNames.MessageCenter_Title.ToString();
            }
        }

        public bool CanDeleteSelectedMessage
        {
            get
            {
                var selectedMessage = SelectedMessage;
                return selectedMessage != null && selectedMessage.CanDelete;
            }
        }

        public INotificationItem SelectedMessage
        {
            get { return (INotificationItem)_selectedMessage; }
            set { SetProperty(ref _selectedMessage, value); }
        }

        protected override void OnCommandBack()
        {
            // For a BbCode item, back returns to the list by clearing the selection instead of
            // leaving the screen.
            if (this.SelectedMessage is BbCodeMessageItem)
            {
                SendCommand.Execute(null);
                return;
            }

            base.OnCommandBack();
        }

        private async Task NavigateMessageId(string messageId)
        {
            try
            {
            await Context.MessageCenter.ReaquireMessages();

            foreach (var message in Context.MessageCenter.Messages)
            {
                var serverMessage = message.GetChannel();
                // Messages without a channel have nothing to show and are skipped.
                if (serverMessage == null) continue;

                MessageItemBase item;
                switch (serverMessage.State)
                {
                    case MessageStatus.None:
                        item = new MessageItem(message, BaseWindowVM.Context);
                        break;
                    case MessageStatus.Image:
                        item = CreateImagePreviewItem(message);
                        break;
                    case MessageStatus.BbCode:
                    case MessageStatus.Rich:
                        // A BbCode or rich message with no payload entry is left out of the list.
                        if (serverMessage.HasPayloadEntry == false) continue;
                        item = new BbCodeMessageItem(message, BaseWindowVM.Context);
                        break;
                    default:
                        // A status outside the four handled ones is left out, so the items after
                        // it are still listed.
                        continue;
                }

                // Subscribed so that a read-state change refreshes the bound properties;
                // RemoveMessage unsubscribes again.
                item.PropertyChanged += OnMessagePropertyChanged;
                Messages.Add(item);
            }

            // An empty name signals that every property may have changed, so all bindings re-read
            // the values that depend on the list.
            RaisePropertyChanged("");
            }
            finally
            {
                // Runs even when the load throws, so the busy state does not stay on; in that case
                // the selection below is not reached.
                IsBusy = false;
            }

            if (string.IsNullOrEmpty(messageId))
                return;

            // Picks the first item whose message id matches; if none matches, the selection is
            // null and the list is shown.
            this.SelectedMessage = Messages.OfType<MessageItemBase>().FirstOrDefault(x => x.GetMessage().Message.Id == messageId);
        }

        /// <summary>
        /// Apart from the load, so that the load's code does not name the image item, whose WPF
        /// bitmap the tests' runtime (Mono) cannot load.
        /// </summary>
        private MessageItemBase CreateImagePreviewItem(ExpiringMessage message)
        {
            return new ImagePreviewItem(message, SendCommand, BaseWindowVM.Context);
        }

        protected virtual void OnMessagePropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName != nameof(INotificationItem.IsRead))
                return;

            RaisePropertyChanged("");

            //read change might have affected one of the buttons
        }

        private void MessagesOnMessagesUpdated(object sender, ExpiringMessage args)
        {
            // Refreshes all properties, then tells the item wrapping the reported message to raise
            // its read change, stopping at the first match.
            RaisePropertyChanged("");

            foreach (var message in Messages.Cast<MessageItemBase>())
            {
                if (message.GetMessage() != args) continue;

                message.RaiseReadChanged();
                break;
            }
        }

        protected void RemoveMessage(MessageItemBase message)
        {
            // A null or non-deletable item is ignored, so the delete command does nothing when
            // nothing is selected.
            if (message == null) return;

            if (message.CanDelete == false) return;

            // Unsubscribed before removal so the dropped item no longer refreshes this view model.
            message.PropertyChanged -= OnMessagePropertyChanged;

            Context.MessageCenter.PostMessage(message.GetMessage());

            Messages.Remove(message);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                Context.MessageCenter.RemoveMessageAddedHandler(MessagesOnMessagesUpdated);
            }
        }

        private void CommandSendInternal(object parameter)
        {
            SelectedMessage = null;
        }

        private void CommandDeleteSelectedMessageInternal(object parameter)
        {
            RemoveMessage((MessageItemBase)SelectedMessage);
        }

        private void CommandMarkAllReadInternal(object obj)
        {
            // Items whose IsUnknown is true are skipped; the cast relies on every listed item
            // being a MessageItemBase, as the load creates them.
            foreach (var message in Messages.Where(x => x.IsUnknown == false))
            {
                ((MessageItemBase)message).MarkAsRead();
            }
        }

        //Selected message helper

        private INotificationItem NullSelectedMessage()
        {
            // Always returns null after clearing the selection.
            INotificationItem message = null;
            SelectedMessage = null;

            return message;
        }
    }
}
