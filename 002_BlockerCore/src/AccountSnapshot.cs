namespace Blocker.Core;

/// <summary>
/// WHY: ServerSync 側の AccountDecision と同じ情報を共通化する。
/// </summary>
public sealed record AccountSnapshot
{
    /// <summary>
    /// Immutable snapshot; fields are set once at construction and a fresh sync builds a new
    /// record, with SyncedUtc marking when.
    /// </summary>
    public long UserId { get; init; }
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public int? PackageId { get; init; }
    public bool IsPremium { get; init; }
    public string PartnerEmail { get; init; } = "";
    public bool HasBlockerRow { get; init; }
    public ServerFlags Flags { get; init; }
    public DateTime SyncedUtc { get; init; }
}
