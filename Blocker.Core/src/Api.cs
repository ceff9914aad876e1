using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Blocker.Core;

/// <summary>
/// Each flag is true only when the server sent a JSON true for it.
/// </summary>
public sealed record ServerFlags(bool Uninstall, bool ShortForm, bool Accessibility);
public sealed record ServerKeyword(int Id, string Keyword);

/// <summary>One account's state as the server reports it — everything the client caches per account.</summary>
public sealed class AccountSnapshot
{
    public long UserId { get; set; }
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public int? PackageId { get; set; }
    public bool IsPremium { get; set; }
    public string? PartnerEmail { get; set; }
    /// <summary>
    /// False both for accounts never given a blocker row and when the flags read failed; Flags is
    /// null in that case.
    /// </summary>
    public bool HasBlockerRow { get; set; }
    public ServerFlags? Flags { get; set; }
    public DateTime SyncedUtc { get; set; }
}

/// <summary>A failed LustManager call. Status 0 = server not reachable, 401 = session expired, else the HTTP status.</summary>
public sealed class ApiException(string message, int status) : Exception(message)
{
    public int Status { get; } = status;
}
