/*
 * Decides whether a setting change may proceed. Turning a setting on always passes, and turning it
 * off passes only for non-premium accounts or with a matching grant.
 */
namespace Blocker.Core;

public static class PolicyEngine {
    public static Decision Evaluate(AccountState state, string setting, bool turnOn, Grant? grant,
                                     DateTime nowUtc) {
        if (turnOn) return Decision.Allowed;          // Sicherheit kommt ZUERST: An ist immer frei
        if (state is null || !state.IsPremium) return Decision.Allowed;  // nichts erzwungen ohne Premium
        if (!GrantMatches(grant, state, setting, nowUtc))
            return Decision.NeedsPartnerApproval;     // Ausschalten braucht Partner
        return Decision.Allowed;
    }

    /// <summary>
    /// Example: a grant issued 12:00 and expiring 12:30 matches from 11:55 through 12:30, so a
    /// clock up to five minutes behind still matches.
    /// </summary>
    public static bool GrantMatches(Grant? g, AccountState state, string setting, DateTime nowUtc) =>
        g is not null && g.UserId == state.UserId && g.Setting == setting
        && nowUtc <= g.ExpiresUtc && nowUtc >= g.IssuedUtc.AddMinutes(-5);

    public static bool IsFresh(AccountState s, DateTime nowUtc) => nowUtc <= s.ValidUntilUtc;
}
