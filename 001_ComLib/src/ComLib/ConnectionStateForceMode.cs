namespace Calmedor.ComLib
{
    public enum ConnectionStateForceMode
    {
        None,
        Server,
        Client,

        // Names that other versions of the code use: the service forces a state, or the client does.
        Force = Server,
        Down = Server,
        DontCheckDisconnect = Server,
        Lockdown = Client,
        CleanUp = Client
    }
}
