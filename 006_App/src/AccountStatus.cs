/// <summary>
/// The kind of a Subscription, from its "type"; Unknown is the name its callers give NONE. Free is
/// the kind the plan-selection page asks about; no "type" maps to it.
/// </summary>
internal enum AccountStatus
{
    NONE,
    TRIAL,
    SUBSCRIPTION,
    PURCHASE,
    Free,
    Unknown = NONE
}
