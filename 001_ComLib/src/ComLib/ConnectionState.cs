namespace Calmedor.ComLib
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,

        // Names that other versions of the code use for the same states.
        DISCONNECTED = Disconnected,
        NotConnected = Disconnected,
        Error = Disconnected,
        CONNECTING = Connecting,
        CONNECTED = Connected,
        DISCONNECTING = Disconnecting,
        DisconnectionInitiated = Disconnecting,
        CleanUp = Disconnecting
    }
}
