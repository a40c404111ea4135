/*
 * Declares tray notifications: a text message with optional title, callback and icon, or a custom
 * balloon element with popup animation and optional timeout, plus closing it.
 */
using Messages;
using Notifications;
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Notifications
{
    interface ITrayNotifier
    {
        void ShowTrayIconMessage(string message, string title = "", System.Action callback = null, int icon = 0);
        void ShowCustomBalloon(System.Windows.UIElement balloon, PopupAnimation animation, int? timeout, bool closeExisting);
        void CloseBalloon();
    }
}
