/*
 * Message feed contract: a collection of messages, paired subscribe and unsubscribe methods for
 * added and removed events, async loading, and sending.
 */
namespace Messaging {
    using System;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using xRPZxeTc2AuZWYkGHm1;

    internal interface IMessageFeed {
        /// <summary>
        /// Callers cannot add or remove entries through this read-only view.
        /// </summary>
        ReadOnlyObservableCollection<MessageEventArgs> Messages { get; }
        void AddMessageAdded(EventHandler<MessageEventArgs> handler);
        void RemoveMessageAdded(EventHandler<MessageEventArgs> handler);
        void AddMessageRemoved(EventHandler<MessageEventArgs> handler);
        void RemoveMessageRemoved(EventHandler<MessageEventArgs> handler);
        Task LoadMessagesAsync();
        void SendMessage(MessageEventArgs message);
    }
}
