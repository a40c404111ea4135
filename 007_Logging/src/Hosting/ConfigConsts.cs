namespace Hosting
{
    /// <summary>
    /// The service's command-line switches; Context is the installer parameter that names the executable.
    /// </summary>
    internal static class CommandLineParams
    {
        public const string Configure = "configure";
        public const string Unconfigure = "unconfigure";
        public const string Context = "assemblypath";
    }

    /// <summary>
    /// GlobalConfig keys the service reads: its Windows service name (the key its installer reads) and the
    /// pipe base under which it hosts the GUI's endpoints.
    /// </summary>
    internal static class ConfigConsts
    {
        public static readonly string ServiceName = HiddenStrings.Resources.GetString(242);
        public const string ServicePipeBaseAddr = "IpcIdentifier";
    }
}
