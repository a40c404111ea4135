/// <summary>
/// Source of feedback prompt.
/// </summary>
/// <remarks>
/// This affects the prompt's message and incentives.
/// </remarks>
enum TrialTrigger
{
    /// <summary>
    /// The prompt follows free trial registration.
    /// </summary>
    FreeTrialActivation = 0,

    /// <summary>
    /// The prompt follows first time connecting to VPN.
    /// </summary>
    FirstVpnConnection = 1,

    /// <summary>
    /// The prompt follows fully consumed plan bandwidth.
    /// </summary>
    BandwidthLimitReached = 2,

    /// <summary>
    /// The prompt follows a purchase.
    /// </summary>
    Purchase = 3,

    /// <summary>
    /// The prompt was displayed before uninstall.
    /// </summary>
    Uninstall = 4
}
