namespace Blocker.Core;

/// <summary>
/// The account's license state: identity, premium flag, package, partner and validity period.
/// </summary>
public sealed record AccountState
{
    public long UserId { get; init; }
    /// <summary>
    /// Defaults to an empty string, so it is never null.
    /// </summary>
    public string Email { get; init; } = "";
    public bool IsPremium { get; init; }
    public string Name { get; init; } = ""; // display name
    public int? PackageId { get; init; }
    public string? PartnerEmail { get; init; } // partner's email
    /// <summary>
    /// Both times are in UTC. Validity runs from IssuedUtc to ValidUntilUtc.
    /// </summary>
    public DateTime IssuedUtc { get; init; }
    public DateTime ValidUntilUtc { get; init; }
}
