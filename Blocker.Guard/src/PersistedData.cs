using Blocker.Core;

namespace Blocker.Guard;

/// <summary>
/// Everything the guard keeps between starts, saved as JSON through SecureStore (settings.bin).
/// </summary>
public sealed class PersistedData
{
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>setting → on; a setting not listed counts as on.</summary>
    public Dictionary<string, bool> Toggles { get; set; } = new();
    public AccountSnapshot? Snapshot { get; set; }
    public List<ServerKeyword> UserKeywords { get; set; } = new();
    public List<string> DefaultKeywords { get; set; } = new();
    public string DefaultKeywordsVersion { get; set; } = "";
    public DateTime DefaultKeywordsFetchedUtc { get; set; }
    /// <summary>Groups turned on while the server could not be told; sent on the next sync.</summary>
    public HashSet<string> PendingEnable { get; set; } = new();
    public List<LocalRequest> Requests { get; set; } = new();
    public long NextRequestId { get; set; } = 1;
    /// <summary>yyyy-MM-dd → pictures covered that day.</summary>
    public Dictionary<string, int> BlockedByDay { get; set; } = new();
    public bool UninstallProtectLocal { get; set; }
    public DateTime LastSeenUtc { get; set; }
}
