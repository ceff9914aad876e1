namespace Blocker.Core;

/// <summary>
/// The accepted setting types. The keyword delete carries a hash of the keyword
/// rather than the keyword itself.
/// </summary>
public static class Settings
{
    public const string Dns = "dns";
    public const string AdultSites = "hosts"; // built-in adult-site list
    public const string BrowserPolicy = "policy"; // browser policy
    public const string YouTubeShorts = "yt_shorts";
    public const string FacebookReels = "fb_reels";
    public const string InstagramReels = "ig_reels";
    public const string TikTok = "tiktok";
    public const string Keywords = "keywords";   // custom keyword list
    public const string AdultBlur = "blur";      // blur adult images
    public const string Uninstall = "uninstall";
    public const string PartnerRemove = "partner_remove";
    /// <summary>
    /// The payload after this prefix is the Hash of a keyword, not the keyword itself.
    /// </summary>
    public const string KeywordDeletePrefix = "keyword_delete:"; // delete one keyword, payload = hash

    /// <summary>
    /// These are the on/off settings. Uninstall, PartnerRemove and keyword deletes are accepted by
    /// IsValid but are not included here.
    /// </summary>
    public static readonly string[] Toggles =
    {
        Dns, AdultSites, BrowserPolicy, YouTubeShorts, FacebookReels, InstagramReels, TikTok, Keywords, AdultBlur
    };

    /// <summary>
    /// The prefix is 15 characters, so with a 16-character hash the full string is 31. Any total
    /// length from 17 to 79 is accepted.
    /// </summary>
    public static bool IsValid(string s) =>
        Toggles.Contains(s) || s == Uninstall || s == PartnerRemove
            || (s.StartsWith(KeywordDeletePrefix, StringComparison.Ordinal)
                && s.Length is > 16 and < 80); // prefix + 16-char hash
}
