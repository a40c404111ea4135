using System.Windows.Input;

/// <summary>
/// Represents the Settings / Connection page.
/// </summary>
public interface IConnectionRecoveryViewModel
{
    /// <summary>
    /// Reconnects.
    /// </summary>
    ICommand CommandReconnectVpn { get; }

    /// <summary>
    /// Reenables internet when kill switch is not fully functional.
    /// </summary>
    ICommand CommandReenableInternet { get; }
}
