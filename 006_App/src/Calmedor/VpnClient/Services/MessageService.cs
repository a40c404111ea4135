/*
 * Keeps a UI-bound list of expiring messages, refilled from each account data snapshot, and
 * announces pop-up messages and read messages to subscribers. When a message enters the list, the
 * first pop-up one that is not dismissed gets a channel from the client session, and its remote
 * image, if any, is downloaded into a temporary file. Then MessageReceived is raised on the UI
 * dispatcher. A background loop checks every message once a minute and raises MessageDelivered for
 * those that CheckAndMarkRead reports. Every change to or walk over the list holds messagesLock.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using App.Logging.Entries;
using App.Messages;
using App.Messaging;
using App.UiDispatch;
using Core.Services;
using Calmedor.Common.Logging;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using ResourceLoader;
using Calmedor.GUI.Core;

namespace Calmedor.VpnClient.Services
{
    internal class MessageService : LoggedServiceBase, IMessageCenter
    {
        /// <summary>
        /// Backs the read-only Messages view, so readers see every change made here.
        /// </summary>
        private readonly ObservableCollection<ExpiringMessage> messages = new ObservableCollection<ExpiringMessage>();

        private readonly object messagesLock = new object();

        private readonly ReadOnlyObservableCollection<ExpiringMessage> readOnlyMessages;

        private event EventHandler<ExpiringMessage> MessageReceived;

        private event EventHandler<ExpiringMessage> MessageDelivered;

        public ReadOnlyObservableCollection<ExpiringMessage> Messages => readOnlyMessages;

        /// <summary>
        /// Takes the messages of each account data load, announces new pop-up messages and marks
        /// expired ones read once a minute.
        /// </summary>
        public MessageService(App.Navigation.Context.IClientServices appContext) : base(appContext, nameof(MessageService))
        {
            readOnlyMessages = new ReadOnlyObservableCollection<ExpiringMessage>(messages);
            // The handler runs synchronously inside each Add, and so under messagesLock, up to its
            // first await.
            messages.CollectionChanged += AccountData_CollectionChanged;
            appContext.AccountDataLoader.ConnectionInfoChanged += UpdateMessages;
            // Not awaited: the one-minute loop runs for the service's lifetime while the
            // constructor returns at once.
            Task.Run(PollMessagesAsync);
        }

        /// <summary>
        /// Handlers added here go to MessageReceived, which fires once a pop-up message's channel
        /// has been handled.
        /// </summary>
        public void AddMessageRemovedHandler(EventHandler<ExpiringMessage> handler)
        {
            MessageReceived += handler;
        }

        public void RemoveMessageRemovedHandler(EventHandler<ExpiringMessage> handler)
        {
            MessageReceived -= handler;
        }

        /// <summary>
        /// Handlers added here go to MessageDelivered, which the polling loop raises.
        /// </summary>
        public void AddMessageAddedHandler(EventHandler<ExpiringMessage> handler)
        {
            MessageDelivered += handler;
        }

        public void RemoveMessageAddedHandler(EventHandler<ExpiringMessage> handler)
        {
            MessageDelivered -= handler;
        }

        /// <summary>
        /// A snapshot without messages keeps the current list. Otherwise the whole list is rebuilt,
        /// and every message is wrapped anew, on the UI thread, where the list's readers enumerate it.
        /// </summary>
        private void UpdateMessages(object sender, ServerSnapshot snapshot)
        {
            if (snapshot.Messages == null)
            {
                return;
            }
            DispatcherProvider.Current.BeginInvoke(new Action(() =>
            {
                lock (messagesLock)
                {
                    // Clear raises a change with no new items, which the handler ignores; each Add
                    // then raises one change per message. For example, a snapshot of three
                    // messages gives three handler calls of one item each.
                    messages.Clear();
                    foreach (var message in snapshot.Messages)
                    {
                        messages.Add(new ExpiringMessage(message));
                    }
                }
            }));
        }

        private async void AccountData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems == null)
            {
                return;
            }
            ExpiringMessage message = null;
            foreach (var item in e.NewItems.OfType<ExpiringMessage>())
            {
                if (item.Message.IsPopup)
                {
                    message = item;
                    break;
                }
            }
            if (message == null)
            {
                return;
            }
            // A dismissed message gets no channel, no image download and no event.
            if (GetAppContext().AppSettings.Settings.DismissedMessages.Contains(message.Message.Id))
            {
                return;
            }
            GetLogger().Debug(StringResources.GetString(30308) + message.Message.Id);
            await ProcessMessageAsync(message);
            // If the session gave no channel, the error is logged and no event is raised.
            if (message.GetChannel() == null)
            {
                GetLogger().Error(StringResources.GetString(30362), null);
                return;
            }
            if (message.GetChannel().State == MessageStatus.Ok)
            {
                var imageUri = new Uri(message.GetChannel().Payload[StringResources.GetString(9942)]);
                // A local file path is kept as it is; only remote images are downloaded.
                if (!imageUri.IsFile)
                {
                    byte[] imageBytes = null;
                    // At most two attempts. An empty download retries at once; an exception waits
                    // 500 ms first. For example, if attempt 0 throws and attempt 1 returns data,
                    // the loop breaks with the data.
                    for (var attempt = 0; attempt < 2; attempt++)
                    {
                        try
                        {
                            using (var webClient = new WebClient())
                            {
                                imageBytes = await webClient.DownloadDataTaskAsync(imageUri);
                            }
                            if (imageBytes != null && imageBytes.Length != 0)
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            GetLogger().Error(StringResources.GetString(30418), ex);
                            if (attempt == 1)
                            {
                                break;
                            }
                            await Task.Delay(500);
                        }
                    }
                    // If both attempts fail, the payload keeps the remote URI and the event still
                    // fires.
                    if (imageBytes != null && imageBytes.Length != 0)
                    {
                        // Path.GetTempFileName creates an empty file with a unique name, which the
                        // image bytes then overwrite.
                        var tempFile = Path.GetTempFileName();
                        File.WriteAllBytes(tempFile, imageBytes);
                        message.GetChannel().Payload[StringResources.GetString(9942)] = tempFile;
                    }
                }
            }
            // Raised whether or not the channel state is Ok, as long as a channel exists.
            DispatcherProvider.Current.BeginInvoke(new Action(() =>
            {
                MessageReceived?.Invoke(this, message);
            }));
        }

        private async Task ProcessMessageAsync(ExpiringMessage messageInfo)
        {
            // A message that already has a channel keeps it. Otherwise the session call runs on
            // the thread pool so the caller is not blocked.
            if (messageInfo.GetChannel() == null)
            {
                await Task.Run(() =>
                {
                    var channel = GetAppContext().GetClientSession().SignInAsync(messageInfo.Message.Id, GetAppContext().AppSettings.Settings.LanguageCodeTwoLetter);
                    messageInfo.SetChannel(channel);
                });
            }
        }

        public void PostMessage(ExpiringMessage message)
        {
            // The credential save is not awaited; the message leaves the list at once.
            Task.Run(() =>
            {
                GetAppContext().GetClientSession().SaveCredentials(message.Message.Id);
            });
            lock (messagesLock)
            {
                // Removal raises a change with no new items, so the collection handler does
                // nothing.
                messages.Remove(message);
            }
        }

        public async Task ReaquireMessages()
        {
            await Task.Run(() => LoadMessageChannels());
        }

        private async Task PollMessagesAsync()
        {
            while (true)
            {
                // The first check also waits a full minute after construction.
                await Task.Delay(60000);
                lock (messagesLock)
                {
                    foreach (var message in messages)
                    {
                        if (message.CheckAndMarkRead())
                        {
                            GetLogger().Debug(StringResources.GetString(30496) + message.Message.Id);
                            // BeginInvoke only queues the event, so handlers run on the UI thread
                            // after the lock is released.
                            DispatcherProvider.Current.BeginInvoke(new Action(() =>
                            {
                                MessageDelivered?.Invoke(this, message);
                            }));
                        }
                    }
                }
            }
        }

        private void LoadMessageChannels()
        {
            // The lock is held through every session call, so list updates wait until all missing
            // channels are set. Messages that already have a channel are skipped.
            lock (messagesLock)
            {
                foreach (var message in messages)
                {
                    if (message.GetChannel() != null)
                    {
                        continue;
                    }
                    var channel = GetAppContext().GetClientSession().SignInAsync(message.Message.Id, GetAppContext().AppSettings.Settings.LanguageCodeTwoLetter);
                    message.SetChannel(channel);
                }
            }
        }
    }
}
