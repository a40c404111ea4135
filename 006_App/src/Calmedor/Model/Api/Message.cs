namespace Calmedor.Core.Backend.Api
{
    /// <summary>
    /// A message of the account's message list (IClientSession.GetMessagesAsync); ExpiringMessage
    /// wraps it and its ServerMessage channel.
    /// </summary>
    class Message
    {
        public string Id { get; set; }

        public bool IsRead { get; set; }

        /// <summary>Seconds until the message counts as read; zero or less never expires.</summary>
        public int TtlSeconds { get; set; }

        public bool CanMarkRead { get; set; }

        public bool CanDelete { get; set; }

        public bool IsPopup { get; set; }
    }
}
