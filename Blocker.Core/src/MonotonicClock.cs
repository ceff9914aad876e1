namespace Blocker.Core;

/// <summary>Zeitreisesperre: faengt die Uhrzeit von der LETZTEN Synchronisation an
/// (Server-Zeit) und laesst sie nie rueckwaerts laufen.</summary>
public sealed class MonotonicClock {
    private DateTime _max;
    private readonly Func<DateTime> _now;
    public MonotonicClock(DateTime lastSeenUtc, Func<DateTime>? now = null)
    { _max = lastSeenUtc; _now = now ?? (() => DateTime.UtcNow); }
    public DateTime LastSeenUtc => _max;
    /// <summary>
    /// Returns the highest time seen so far, so setting the system clock back never lowers it.
    /// </summary>
    public DateTime NowUtc() { var now = _now(); if (now > _max) _max = now; return _max; }
    /// <summary>
    /// Server times only move the clock forward, never back.
    /// </summary>
    public void Observe(DateTime serverUtc) { if (serverUtc > _max) _max = serverUtc; }
}
