namespace Blocker.Core;

/// <summary>
/// サーバ設定のグループ化 (UI 表示用)。
/// WHY: グループ単位の一括設定 (3 状態チェックボックス) と折りたたみでスケールさせる。
///
/// 選択グループ (ユーザが値を入れる):
///   uninstall     … アプリのアンインストールを阻止
///   shortform     … ショート動画系アプリをアプリごとに個別ブロック
///   accessibility … 妨害・迂回対策のブロック
///
/// 未知のグループは常に有効として扱う。
/// </summary>
public static class ServerGroups
{
    public const string Uninstall     = "uninstall";
    public const string ShortForm     = "shortform";
    public const string Accessibility = "accessibility";

    /// <summary>WHY: PHP 側 $SHORT_FORM_SETTINGS と同じ定義。一括設定の対象を示す。</summary>
    public static readonly string[] ShortFormSettings =
        { "yt_shorts", "fb_reels", "ig_reels", "tiktok" };

    /// <summary>WHY: PHP 側 $ACCESSIBILITY_SETTINGS と同じ定義。</summary>
    public static readonly string[] AccessibilitySettings =
        { "dns", "hosts", "policy", "keywords", "blur" };

    /// <summary>設定キーが属するグループ。null は単独項目 (dns_quic)。</summary>
    public static string? GroupOf(string setting)
    {
        // Uninstall is a group of one: the key and the group share the same name.
        if (setting == Uninstall) return Uninstall;
        // Anything outside the three groups returns null and is treated as a standalone setting.
        if (ShortFormSettings.Contains(setting)) return ShortForm;
        if (AccessibilitySettings.Contains(setting)) return Accessibility;
        return null;
    }

    /// <summary>グループのメンバー設定キー。</summary>
    public static string[] Members(string group) => group switch
    {
        ShortForm => ShortFormSettings,
        Accessibility => AccessibilitySettings,
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Unknown group names fall through to true, so they always read as enabled.
    /// </summary>
    public static bool Get(ServerFlags f, string group) => group switch
    {
        Uninstall => f.Uninstall,
        ShortForm => f.ShortForm,
        Accessibility => f.Accessibility,
        _ => true,
    };
}
