/*
 * Defines the shared data shapes and storage locations. A grant record is what PolicyEngine checks
 * before a setting may be turned off. Change-request and partner status DTOs sit alongside fixed
 * names and file paths under the machine-wide application data folder, plus a JSON configuration.
 * AppConfig.Load reads the config file with the shared Signing.Json options and falls back to
 * defaults, so a missing or corrupt file never throws. Save creates the data directory first, so
 * it also works when nothing exists yet.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Blocker.Core;

/// <summary>
/// A grant counts only for the same UserId and Setting, from five minutes before IssuedUtc up to
/// and including ExpiresUtc; Minutes and DeviceId play no part in that check.
/// </summary>
public sealed record Grant {
    public long RequestId { get; init; }
    public long UserId { get; init; }
    public string Setting { get; init; } = "";
    public DateTime IssuedUtc { get; init; }
    public DateTime ExpiresUtc { get; init; }
    public int Minutes { get; init; }
    public string DeviceId { get; init; } = "";
}

/// <summary>Entferntes Änderungsanliegen.</summary>
public sealed record ChangeRequestDto {
    public long Id { get; set; }
    public string Setting { get; set; } = "";
    public string Reason { get; set; } = "";
    public int Minutes { get; set; }
    public string Status { get; set; } = "Pending";
    public DateTime CreatedUtc { get; set; }
    public DateTime? DecidedUtc { get; set; }
    public string Device { get; set; } = "";
    public int Count { get; set; } = 1;
}

/// <summary>Status der Accountability des BENUTZERS (nicht des Partners).</summary>
public sealed record PartnerDto {
    public string Status { get; set; } = "None";
    public string? PartnerEmail { get; set; }
    public DateTime? InviteExpiresUtc { get; set; }
    public bool UsingDefaultPartner { get; set; }
    public string? DefaultPartnerEmail { get; set; }
}

public static class Paths {
    public const string PipeName = "TeltaTecBlockerPipe";
    public const string ServiceName = "TeltaTecGuard";
    /// <summary>
    /// Recomputed on every access and shared by all users of the machine, matching the LocalMachine
    /// scope SecureStore uses for the .bin files.
    /// </summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TeltaTecBlocker");
    public static string LogDir => Path.Combine(DataDir, "logs");
    public static string Token => Path.Combine(DataDir, "session.bin");
    public static string State => Path.Combine(DataDir, "state.bin");
    public static string Config => Path.Combine(DataDir, "config.json");
    public static string Keywords => Path.Combine(DataDir, "keywords.bin");
    public static string Settings => Path.Combine(DataDir, "settings.bin");
    /// <summary>
    /// Unlike the other members this is only a file name, not a full path.
    /// </summary>
    public const string UnlockFile = "uninstall.unlock";
}

public sealed class AppConfig {
    public string LustApiBase { get; set; } = "https://portal.example";
    public string RegisterUrl { get; set; } = "https://app.portal.example/account/register";
    public string WebBase { get; set; } = "https://app.portal.example";
    public string BackendBase { get; set; } = "https://blocker.portal.example";
    /// <summary>
    /// Stays empty unless the config file supplies a value.
    /// </summary>
    public string BackendPublicKey { get; set; } = "";
    public string[] DnsV4 { get; set; } = ["1.1.1.3", "1.0.0.3"];       // Cloudflare Familie
    public string[] DnsV6 { get; set; } = ["2606:4700:4700::1113", "2606:4700:4700::1003"];
    public int GraceHours { get; set; } = 72;
    // Browser-Erweiterung für alle Chromium-Browser (Force-Install); leer = nicht installiert.
    public string ExtensionForceList { get; set; } = "";

    /// <summary>
    /// Any exception, such as a missing file or invalid JSON, and a JSON null result all yield a
    /// fresh default AppConfig.
    /// </summary>
    public static AppConfig Load() {
        try { return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(Paths.Config),
                Signing.Json) ?? new AppConfig(); } catch { return new AppConfig(); }
    }
    public void Save() {
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllText(Paths.Config, JsonSerializer.Serialize(this, Signing.Json));
    }
}
