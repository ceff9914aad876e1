namespace Blocker.Core;

/// <summary>
/// Whether an action is allowed outright or needs a partner's approval.
/// </summary>
public enum Decision
{
    Allowed,
    NeedsPartnerApproval,
}

/// <summary>
/// Partner approval lifecycle states.
/// </summary>
public static class PartnerStatus
{
    /// <summary>
    /// Kept as strings, not an enum, so the values read the same in stored or transmitted text.
    /// </summary>
    public const string Pending = "Pending";
    public const string Active = "Active";
    public const string Declined = "Declined";
    public const string Revoked = "Revoked";
    public const string Expired = "Expired";
    /// <summary>
    /// None marks the absence of any partner relationship.
    /// </summary>
    public const string None = "None";
}
