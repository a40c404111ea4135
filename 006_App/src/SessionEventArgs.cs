/*
 * Event data wrapping an UpdateInfo; the handled flag starts false until a handler calls
 * SetHandled.
 */
using System;
using Calmedor.GUI.Core;

internal class SessionEventArgs : EventArgs
{
    private readonly UpdateInfo _update_info;
    private bool _handled;

    public SessionEventArgs(UpdateInfo e)
    {
        _update_info = e;
    }

    public UpdateInfo GetSender() => _update_info;

    public bool GetHandled() => _handled;

    public void SetHandled(bool value)
    {
        _handled = value;
    }
}
