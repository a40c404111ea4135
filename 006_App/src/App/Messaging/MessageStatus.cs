/// <summary>
/// The kind of a message, from its "type" (App.Messaging.ServerMessage.State). Each kind goes by
/// the names its callers use: a popup carries an image, an inbox message is plain text in the
/// message centre, a notification is a formatted (BBCode) banner.
/// </summary>
internal enum MessageStatus
{
    Unknown,
    JSToClientLib,
    JSToNativeLib,
    CLibToJS,
    Popup = JSToClientLib,
    Image = JSToClientLib,
    Ok = JSToClientLib,
    Inbox = JSToNativeLib,
    None = JSToNativeLib,
    Notification = CLibToJS,
    BbCode = CLibToJS,

    /// <summary>A formatted kind the message centre shows like BbCode; no "type" maps to it.</summary>
    Rich
}
