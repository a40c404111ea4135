using System.Windows;

namespace AVDi7Qb7dWhaxECAtWM {
    enum NotificationEventSourceType
    {
        /// <summary>
        /// The only member, value 0, so a default-initialised field always reads None.
        /// </summary>
        None,
    }
}
