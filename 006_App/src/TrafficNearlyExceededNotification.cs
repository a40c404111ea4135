/*
 * Warning-level notification that formats a stored byte count into a localized message, inheriting
 * manual and timed dismissal.
 */
using Calmedor.Localization;
using System;
using System.Runtime.CompilerServices;

class TrafficNearlyExceededNotification : DismissibleNotification
{
    private readonly int _bytesToCarryOver;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TrafficNearlyExceededNotification(IAppConfig config, int bytesToCarryOver)
        : base(config)
    {
        _bytesToCarryOver = bytesToCarryOver;
    }

    public override NotificationType Type
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return NotificationType.Warning; }
    }

    public override string Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // The ToString() of the resource name serves as the format string, and the stored
            // count is its only argument. For example, 2048 appears as 2048 wherever the format
            // uses index 0.
            return String.Format(Calmedor.Localization.ResourceNames.TrafficNearlyExceededWarning.ToString(), _bytesToCarryOver);
        }
    }

    public override bool SupportsDismissing
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return true; }
    }
}
