/*
 * Defines the mutable records that carry data over the service's IPC pipe: a caller sends a
 * PipeRequest and gets back a PipeResponse, which can carry a GuardState snapshot, change
 * requests, log lines or partner data. Optional parts are nullable and stay null unless set.
 */
using System.Text.Json.Serialization;

namespace Blocker.Core;

/// <summary>
/// Request sent to the service over the IPC pipe.
/// </summary>
public sealed record PipeRequest
{
    /// <summary>
    /// Defaults to an empty string rather than null when not set.
    /// </summary>
    public string Cmd { get; set; } = "";

    public string? Token { get; set; }

    public string? Setting { get; set; }

    public bool On { get; set; }

    public string? Text { get; set; }

    public int Minutes { get; set; }

    public long RequestId { get; set; }
}

/// <summary>Service → caller response.</summary>
public sealed record PipeResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }

    public bool NeedsApproval { get; set; }

    public GuardState? State { get; set; }

    public List<ChangeRequestDto>? Requests { get; set; }

    public List<string>? Log { get; set; }

    public PartnerDto? Partner { get; set; }

    public string? Message { get; set; }
}

public sealed record GuardState
{
    public string Version { get; set; } = "";

    public bool SignedIn { get; set; }
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public int? PackageId { get; set; }
    public bool IsPremium { get; set; }
    public bool StateFresh { get; set; }
    public string? PartnerEmail { get; set; }

    /// <summary>setting → on.</summary>
    public Dictionary<string, bool> Toggles { get; set; } = new();

    /// <summary>
    /// Like Toggles, both keyword lists start empty rather than null.
    /// </summary>
    public List<string> Keywords { get; set; } = new();
    public List<string> UserKeywords { get; set; } = new();
    /// <summary>
    /// Only the names mark these times as UTC; DateTime? does not enforce the kind.
    /// </summary>
    public DateTime? LastSyncUtc { get; set; }
    public int BlockedToday { get; set; }

    public DateTime? OfflineUntilUtc { get; set; }

    public bool UninstallUnlocked { get; set; }

    public bool UninstallProtected { get; set; }

    public bool Locked { get; set; }
}
