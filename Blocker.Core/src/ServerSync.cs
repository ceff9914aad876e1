namespace Blocker.Core;

/// <summary>
/// Applies server-side state to local toggles and pending requests.
/// </summary>
public static class ServerSync
{
    /// <summary>Mirrors the web-server-owned groups into local toggles.
    /// Returns the names that actually changed (for the log).</summary>
    public static List<string> MirrorFlags(
        Dictionary<string, bool> toggles, ServerFlags f)
    {
        List<string> changed = [];
        // Only these two groups are mirrored; other toggles are left as they are.
        foreach (string group in new[] { ServerGroups.ShortForm, ServerGroups.Accessibility })
        {
            bool on = ServerGroups.Get(f, group);
            foreach (string name in ServerGroups.Members(group))
            {
                // A missing toggle counts as on, so an unset member is written only when the
                // server says off.
                if (toggles.GetValueOrDefault(name, true) == on)
                    continue;
                toggles[name] = on;
                changed.Add(name);
            }
        }
        return changed;
    }

    /// <summary>Server-side auto-resolution: uninstall/shortform/accessibility
    /// requests for already-unlocked groups (by flags), and keyword requests
    /// for keywords that no longer exist (by the session's keyword list).
    /// Pending requests older than 30 days expire.
    /// Statuses change only in memory; the caller persists and logs. Null
    /// inputs skip that axis (unknown state -> never approve).</summary>
    public static List<LocalRequest> ResolveRequests(
        IEnumerable<LocalRequest> requests, ServerFlags? flags,
        IReadOnlyList<ServerKeyword>? keywords, DateTime nowUtc)
    {
        List<LocalRequest> resolved = [];
        // Non-pending requests are skipped, so an approved or expired one is never touched again.
        foreach (LocalRequest r in requests.Where(r => r.Status == RequestStatus.Pending))
        {
            // A group whose server flag is off counts as unlocked, so its request is approved; a
            // null axis falls to false.
            bool approve = r.Group switch
            {
                ServerGroups.Uninstall or ServerGroups.ShortForm or ServerGroups.Accessibility
                    when flags is not null => !ServerGroups.Get(flags, r.Group),
                "keyword" when keywords is not null
                    => keywords.All(k => k.Id != r.KeywordId),
                _ => false,
            };
            if (approve)
            {
                r.Status = RequestStatus.Approved;
                r.DecidedUtc = nowUtc;
                resolved.Add(r);
            }
            else if (nowUtc - r.CreatedUtc > TimeSpan.FromDays(30))
                r.Status = RequestStatus.Expired;
        }
        return resolved;
    }
}
