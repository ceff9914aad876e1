namespace Blocker.Core;

/// <summary>
/// One local delete/turn-off request.
/// </summary>
public sealed class LocalRequest
{
    public long Id { get; set; }
    /// <summary>"keyword", "uninstall", "accessibility" or "shortform".</summary>
    public string Group { get; set; } = "";
    /// <summary>Server keyword id (only for keyword requests). 0 = unresolved (queued offline).</summary>
    public int KeywordId { get; set; }
    public string Label { get; set; } = "";
    /// <summary>Pending | Approved | Denied.</summary>
    public string Status { get; set; } = "Pending";
    /// <summary>How many times Send ran for this row (bookkeeping only).</summary>
    public int SendCount { get; set; } = 1;
    public DateTime CreatedUtc { get; set; }
    public DateTime? DecidedUtc { get; set; }
}
