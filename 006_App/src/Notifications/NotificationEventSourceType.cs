/*
 * Enumerates notification event sources; None, valued zero, is the only member.
 */
using System.Windows;

namespace Notifications {
    enum NotificationEventSourceType
    {
        None,
    }
}
