/*
 * Wraps a backend Message with an optional expiry time fixed at construction, plus a settable
 * ServerMessage reference. CheckAndMarkRead marks the message read once that time has passed.
 */
using System;
using Calmedor.Core.Backend.Api;
using App.Messaging;

namespace App.Logging.Entries
{
    class ExpiringMessage
    {
        private readonly Message messgae;
        private ServerMessage channel;
        private readonly DateTime? expireTime;

        public ExpiringMessage(Message message)
        {
            messgae = message;
            if (message.TtlSeconds > 0)
            {
                // A TTL of zero or less leaves expireTime null, so the message never expires. The
                // clock used is local time.
                expireTime = DateTime.Now.AddSeconds(message.TtlSeconds);
            }
        }

        public Message Message
        {
            get { return messgae; }
        }

        public ServerMessage GetChannel()
        {
            return channel;
        }

        public void SetChannel(ServerMessage value)
        {
            channel = value;
        }

        /// <summary>
        /// Returns true only on the call that marks an unread, timed message read after expiry.
        /// Example: TTL 30 set at 12:00:00 gives false at 12:00:20, true at 12:00:31, and false on
        /// every later call.
        /// </summary>
        public bool CheckAndMarkRead()
        {
            if (Message.IsRead)
                return false;
            if (!expireTime.HasValue)
                return false;
            if (DateTime.Now < expireTime.Value)
                return false;
            Message.IsRead = true;
            return true;
        }
    }
}
