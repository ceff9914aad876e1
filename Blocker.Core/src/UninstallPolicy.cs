namespace Blocker.Core;

/// <summary>
/// The single rule for whether the client may remove tamper-protection as an account's owner.
/// </summary>
public static class UninstallPolicy
{
    /// <summary>
    /// Premium accounts: the server's Uninstall flag is the source of truth (fail closed when there
    /// are no flags yet). No cached account but a session: protected. Otherwise the local switch.
    /// </summary>
    public static bool IsProtected(AccountSnapshot? snapshot, bool hasSession, bool localSwitch)
    {
        // The local switch is ignored for premium accounts; a null Flags counts as protected.
        if (snapshot is { IsPremium: true })
            return snapshot.Flags?.Uninstall ?? true; // premium but no row yet -> fail closed
        // A session without a cached snapshot is treated as protected until the account is read.
        if (snapshot is null && hasSession)
            return true;
        return localSwitch;
    }
}
