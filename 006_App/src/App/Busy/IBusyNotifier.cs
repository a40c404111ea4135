/*
 * Exposes a busy flag plus add and remove methods for bool-valued change handlers.
 */
using System;

namespace App.Busy
{
    internal interface IBusyNotifier
    {
        bool IsBusy { get; }

        void AddIsBusyChangedHandler(EventHandler<bool> handler);

        void RemoveIsBusyChangedHandler(EventHandler<bool> handler);
    }
}
