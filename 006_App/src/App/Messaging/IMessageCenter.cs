/*
 * Message store contract: a read-only observable list of expiring messages, notifications when
 * messages are added or removed, posting of new messages and an asynchronous re-fetch. Each
 * handler registered with an Add method is detached with the matching Remove method.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using App.Logging.Entries;

namespace App.Messaging
{
    internal interface IMessageCenter
    {
        /// <summary>
        /// The messages the messaging service accumulated.
        /// </summary>
        ReadOnlyObservableCollection<ExpiringMessage> Messages { get; }

        void AddMessageAddedHandler(EventHandler<ExpiringMessage> handler);

        void RemoveMessageAddedHandler(EventHandler<ExpiringMessage> handler);

        void AddMessageRemovedHandler(EventHandler<ExpiringMessage> handler);

        void RemoveMessageRemovedHandler(EventHandler<ExpiringMessage> handler);

        /// <summary>
        /// Explicitly re-acquires messages.
        /// </summary>
        /// <returns></returns>
        Task ReaquireMessages();

        void PostMessage(ExpiringMessage message);
    }
}
