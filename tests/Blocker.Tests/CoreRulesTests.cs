using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Blocker.Core;
using Microsoft.Win32;

namespace Blocker.Tests;

public sealed class CoreRulesTests : IDisposable
{
    private static readonly DateTime Noon = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _tmp = Directory.CreateTempSubdirectory("core-tests-").FullName;

    public void Dispose() => Directory.Delete(_tmp, recursive: true);

    // ---- ServerSync

    [Fact]
    public void MirrorFlags_WritesOnlyTheServerGroupsAndReportsChanges()
    {
        var toggles = new Dictionary<string, bool>
        {
            ["yt_shorts"] = true, ["tiktok"] = false, ["dns"] = false, ["uninstall"] = true, ["custom"] = false,
        };
        List<string> changed = ServerSync.MirrorFlags(toggles, new ServerFlags(false, ShortForm: false, Accessibility: true));

        // tiktok was already off; missing accessibility members already count as on
        Assert.Equal(new[] { "yt_shorts", "fb_reels", "ig_reels", "dns" }, changed);
        Assert.All(ServerGroups.ShortFormSettings, n => Assert.False(toggles[n]));
        Assert.True(toggles["dns"]);
        Assert.False(toggles.ContainsKey("hosts"));
        Assert.True(toggles["uninstall"]);
        Assert.False(toggles["custom"]);
    }

    private static LocalRequest Req(string group, int keywordId = 0, int ageDays = 1,
        string status = RequestStatus.Pending) =>
        new() { Group = group, KeywordId = keywordId, Status = status, CreatedUtc = Noon.AddDays(-ageDays) };

    [Fact]
    public void ResolveRequests_ApprovesUnlockedGroupsAndDeletedKeywordsAndExpiresOldOnes()
    {
        LocalRequest uninstall = Req("uninstall"), shortform = Req("shortform"), goneKeyword = Req("keyword", 7),
            liveKeyword = Req("keyword", 3), old = Req("accessibility", ageDays: 31),
            rejected = Req("uninstall", ageDays: 40, status: RequestStatus.Rejected), other = Req("dns");

        List<LocalRequest> resolved = ServerSync.ResolveRequests(
            new[] { uninstall, shortform, goneKeyword, liveKeyword, old, rejected, other },
            new ServerFlags(Uninstall: false, ShortForm: true, Accessibility: true),
            new[] { new ServerKeyword(3, "porn") }, Noon);

        Assert.Equal(new[] { uninstall, goneKeyword }, resolved);
        Assert.All(resolved, r => Assert.Equal((RequestStatus.Approved, (DateTime?)Noon), (r.Status, r.DecidedUtc)));
        Assert.All(new[] { shortform, liveKeyword, other }, r => Assert.Equal(RequestStatus.Pending, r.Status));
        Assert.Equal(RequestStatus.Expired, old.Status);
        Assert.Equal(RequestStatus.Rejected, rejected.Status);
    }

    [Fact]
    public void ResolveRequests_NullAxisNeverApprovesButStillExpires()
    {
        LocalRequest uninstall = Req("uninstall"), keyword = Req("keyword", 7), old = Req("shortform", ageDays: 31);

        Assert.Empty(ServerSync.ResolveRequests(new[] { uninstall, keyword, old }, null, null, Noon));
        Assert.Equal(RequestStatus.Pending, uninstall.Status);
        Assert.Equal(RequestStatus.Pending, keyword.Status);
        Assert.Equal(RequestStatus.Expired, old.Status);
    }

    // ---- UninstallPolicy

    [Theory]
    [InlineData("premium", true, false, false, true)]
    [InlineData("premium", false, true, true, false)]
    [InlineData("premium", null, false, false, true)] // no flags yet: fail closed
    [InlineData("free", true, true, false, false)]    // flags ignored without premium
    [InlineData("free", false, false, true, true)]
    [InlineData("none", null, true, false, true)]     // session but no snapshot
    [InlineData("none", null, false, true, true)]
    [InlineData("none", null, false, false, false)]
    public void UninstallPolicy_PremiumFlagWinsElseLocalSwitch(string account, bool? uninstallFlag,
        bool hasSession, bool localSwitch, bool expected)
    {
        AccountSnapshot? snapshot = account == "none" ? null : new AccountSnapshot
        {
            IsPremium = account == "premium",
            Flags = uninstallFlag is bool on ? new ServerFlags(on, true, true) : null,
        };
        Assert.Equal(expected, UninstallPolicy.IsProtected(snapshot, hasSession, localSwitch));
    }

    // ---- PolicyEngine

    private static readonly AccountState Premium = new() { UserId = 1, IsPremium = true };

    [Fact]
    public void PolicyEngine_TurningOnIsAlwaysAllowedTurningOffNeedsAGrant()
    {
        Assert.Equal(Decision.Allowed, PolicyEngine.Evaluate(Premium, "dns", true, null, Noon));
        Assert.Equal(Decision.Allowed, PolicyEngine.Evaluate(null!, "dns", true, null, Noon));
        Assert.Equal(Decision.NeedsPartnerApproval, PolicyEngine.Evaluate(Premium, "dns", false, null, Noon));
    }

    [Theory]
    [InlineData(true, 1, "dns", "11:55:00", Decision.Allowed)] // the 5-minute lead
    [InlineData(true, 1, "dns", "11:54:59", Decision.NeedsPartnerApproval)]
    [InlineData(true, 1, "dns", "12:30:00", Decision.Allowed)]
    [InlineData(true, 1, "dns", "12:30:01", Decision.NeedsPartnerApproval)]
    [InlineData(true, 2, "dns", "12:10:00", Decision.NeedsPartnerApproval)]
    [InlineData(true, 1, "hosts", "12:10:00", Decision.NeedsPartnerApproval)]
    [InlineData(false, 2, "hosts", "13:00:00", Decision.Allowed)] // nothing enforced without premium
    public void PolicyEngine_GrantUnlocksTurningOffWithinItsWindow(bool premium, long grantUser, string grantSetting,
        string now, Decision expected)
    {
        var grant = new Grant { UserId = grantUser, Setting = grantSetting, IssuedUtc = Noon, ExpiresUtc = Noon.AddMinutes(30) };
        DateTime at = Noon.Date + TimeSpan.Parse(now);
        Assert.Equal(expected, PolicyEngine.Evaluate(Premium with { IsPremium = premium }, "dns", false, grant, at));
    }

    // ---- MonotonicClock

    [Fact]
    public void MonotonicClock_NeverRunsBackward()
    {
        DateTime system = Noon.AddDays(-1);
        var clock = new MonotonicClock(Noon, () => system);
        Assert.Equal(Noon, clock.NowUtc());

        system = Noon.AddMinutes(1);
        Assert.Equal(Noon.AddMinutes(1), clock.NowUtc());
        system = Noon.AddDays(-3);
        Assert.Equal(Noon.AddMinutes(1), clock.NowUtc());

        clock.Observe(Noon);
        Assert.Equal(Noon.AddMinutes(1), clock.NowUtc());
        clock.Observe(Noon.AddHours(2));
        Assert.Equal(Noon.AddHours(2), clock.NowUtc());
    }

    // ---- Signing

    private static readonly Grant SampleGrant = new()
    {
        RequestId = 5, UserId = 1, Setting = "dns", IssuedUtc = Noon, ExpiresUtc = Noon.AddMinutes(30), Minutes = 30,
    };

    [Fact]
    public void Signing_RoundTripsThroughThePublicKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        SignedEnvelope env = Signing.Sign(SampleGrant, key);
        using ECDsa pub = Signing.LoadPublicKey(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        Assert.Equal(SampleGrant, Signing.Verify<Grant>(env, pub));
    }

    [Theory]
    [InlineData("payload")]
    [InlineData("foreign key")]
    [InlineData("not base64")]
    [InlineData("empty")]
    public void Signing_RejectsAnythingNotSignedAsIs(string damage)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        SignedEnvelope env = Signing.Sign(SampleGrant, key);
        env = damage switch
        {
            "payload" => env with { Payload = Signing.Sign(SampleGrant with { UserId = 2 }, key).Payload },
            "foreign key" => Signing.Sign(SampleGrant, other),
            "not base64" => env with { Signature = "%%%" },
            _ => env with { Signature = "" },
        };
        Assert.Null(Signing.Verify<Grant>(env, key));
    }

    // ---- UpdatePackage

    private static MemoryStream Zip(params (string Name, string? Text)[] entries)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach ((string name, string? text) in entries)
            {
                ZipArchiveEntry e = zip.CreateEntry(name);
                if (text is not null)
                    using (var w = new StreamWriter(e.Open())) w.Write(text);
            }
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public void UpdatePackage_VerifiesOnlyItsOwnSignatureOverTheWholeFile()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pub = key.ExportSubjectPublicKeyInfoPem();
        byte[] package = Zip(("version.txt", "1.0")).ToArray();
        string sig = UpdatePackage.Sign(new MemoryStream(package), key.ExportPkcs8PrivateKeyPem());

        Assert.True(UpdatePackage.Verify(new MemoryStream(package), sig + "\r\n", pub));
        byte[] tampered = (byte[])package.Clone();
        tampered[^1] ^= 1;
        Assert.False(UpdatePackage.Verify(new MemoryStream(tampered), sig, pub));
        Assert.False(UpdatePackage.Verify(new MemoryStream(package), sig, other.ExportSubjectPublicKeyInfoPem()));
        Assert.False(UpdatePackage.Verify(new MemoryStream(package), sig, "not a key"));
        Assert.False(UpdatePackage.Verify(new MemoryStream(package), "", pub));
    }

    [Fact]
    public void UpdatePackage_ReadVersionReadsVersionTxtOrNull()
    {
        Assert.Equal(new Version(1, 2, 3), UpdatePackage.ReadVersion(Zip(("version.txt", " 1.2.3\n"))));
        Assert.Null(UpdatePackage.ReadVersion(Zip(("app.dll", "x"))));
        Assert.Null(UpdatePackage.ReadVersion(Zip(("version.txt", "soon"))));
        Assert.Null(UpdatePackage.ReadVersion(new MemoryStream(Encoding.ASCII.GetBytes("not a zip"))));
    }

    [Fact]
    public void UpdatePackage_ExtractOverwritesKeepsOthersAndRemovesObsolete()
    {
        string app = Path.Combine(_tmp, "app");
        Directory.CreateDirectory(Path.Combine(app, "models"));
        File.WriteAllText(Path.Combine(app, "app.dll"), "old");
        File.WriteAllText(Path.Combine(app, "user.cfg"), "mine");
        File.WriteAllText(Path.Combine(app, "models", "nsfw.onnx"), "old model");

        UpdatePackage.Extract(Zip(("app.dll", "new"), ("version.txt", "2.1"), ("lib/", null), ("lib/x.txt", "x")), app);

        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "app.dll")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(app, "user.cfg")));
        Assert.True(File.Exists(Path.Combine(app, "lib", "x.txt")));
        Assert.False(File.Exists(Path.Combine(app, "models", "nsfw.onnx")));
        Assert.Equal(new Version(2, 1), UpdatePackage.InstalledVersion(app));
    }

    [Theory]
    [InlineData("../evil.txt")]
    [InlineData("../app2/evil.txt")] // a sibling sharing the folder's name as prefix
    public void UpdatePackage_ExtractRefusesAnEntryLeavingTheFolder(string entry)
    {
        string app = Path.Combine(_tmp, "app");
        Assert.Throws<InvalidDataException>(() => UpdatePackage.Extract(Zip((entry, "x")), app));
        Assert.False(File.Exists(Path.GetFullPath(Path.Combine(app, entry))));
    }

    [Fact]
    public void UpdatePackage_RemoveObsoleteDeletesOnlyKnownFiles()
    {
        string models = Directory.CreateDirectory(Path.Combine(_tmp, "models")).FullName;
        foreach (string f in new[] { "nsfw.onnx", "sexy.onnx", "keep.onnx" })
            File.WriteAllText(Path.Combine(models, f), "m");

        UpdatePackage.RemoveObsolete(_tmp);
        UpdatePackage.RemoveObsolete(_tmp); // again, with the files gone

        Assert.Equal(new[] { "keep.onnx" }, Directory.GetFiles(models).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("3.4.5\r\n", "3.4.5")]
    [InlineData("latest", "0.0")]
    [InlineData(null, "0.0")]
    public void UpdatePackage_InstalledVersionDefaultsToZero(string? versionTxt, string expected)
    {
        if (versionTxt is not null)
            File.WriteAllText(Path.Combine(_tmp, UpdatePackage.VersionFile), versionTxt);
        Assert.Equal(Version.Parse(expected), UpdatePackage.InstalledVersion(_tmp));
    }

    // ---- BrowserPolicy

    [Fact]
    public void BrowserPolicy_BuildLocksEveryBrowserAndForceInstallsInOrder()
    {
        Assert.Empty(BrowserPolicy.Build(false, new[] { "ext;url" }));

        List<RegEntry> plain = BrowserPolicy.Build(true, Array.Empty<string>());
        List<RegEntry> withExt = BrowserPolicy.Build(true, new[] { "a;url", "b;url" });

        Assert.Equal(24, plain.Count);
        Assert.DoesNotContain(plain, e => e.Key.EndsWith("ExtensionInstallForcelist") || BrowserPolicy.Retired.Contains(e.Name));
        foreach (string key in BrowserPolicy.ChromiumKeys)
        {
            bool edge = key.EndsWith("Edge");
            Assert.Contains(new RegEntry(key, "ForceGoogleSafeSearch", 1, RegistryValueKind.DWord), plain);
            Assert.Contains(new RegEntry(key, "DnsOverHttpsMode", "off", RegistryValueKind.String), plain);
            Assert.Contains(new RegEntry(key, "BrowserGuestModeEnabled", 0, RegistryValueKind.DWord), plain);
            Assert.Contains(new RegEntry(key, edge ? "InPrivateModeAvailability" : "IncognitoModeAvailability", 1,
                RegistryValueKind.DWord), plain);
            Assert.Equal(edge, plain.Contains(new RegEntry(key, "ForceBingSafeSearch", 2, RegistryValueKind.DWord)));
            Assert.Equal(new[] { ("1", "a;url"), ("2", "b;url") }, withExt
                .Where(e => e.Key == key + @"\ExtensionInstallForcelist").Select(e => (e.Name, (string)e.Value)));
        }
        Assert.Contains(new RegEntry(@"SOFTWARE\Policies\Mozilla\Firefox", "DisablePrivateBrowsing", 1, RegistryValueKind.DWord), plain);
        Assert.Contains(new RegEntry(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled", 0, RegistryValueKind.DWord), plain);
        Assert.Contains(new RegEntry(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked", 1, RegistryValueKind.DWord), plain);
    }

    // ---- Settings

    [Theory]
    [InlineData("dns", true)]
    [InlineData("blur", true)]
    [InlineData("uninstall", true)]
    [InlineData("partner_remove", true)]
    [InlineData("keyword_delete:0123456789abcdef", true)]
    [InlineData("DNS", false)]
    [InlineData("dns_quic", false)]
    [InlineData("", false)]
    [InlineData("keyword_delete:x", false)]
    [InlineData("keyword_delete:0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef0", false)]
    public void Settings_IsValidAcceptsKnownSettingsAndKeywordDeletes(string setting, bool valid) =>
        Assert.Equal(valid, Settings.IsValid(setting));

    // ---- SecureStore

    [Fact]
    public void SecureStore_RoundTripsSealedAndRejectsDamage()
    {
        string path = Path.Combine(_tmp, "sub", "store.bin");
        const string secret = "token-Ünïcode-1234";
        SecureStore.WriteString(path, secret);

        Assert.Equal(secret, SecureStore.ReadString(path));
        Assert.DoesNotContain("token", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        byte[] bytes = File.ReadAllBytes(path);
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Null(SecureStore.ReadString(path));
        Assert.Null(SecureStore.ReadString(Path.Combine(_tmp, "missing.bin")));
    }
}

[Collection("DataDir")]
public sealed class CoreAppConfigTests : IDisposable
{
    private readonly bool _dirExisted = Directory.Exists(Paths.DataDir);
    private readonly byte[]? _saved = File.Exists(Paths.Config) ? File.ReadAllBytes(Paths.Config) : null;

    public void Dispose()
    {
        if (_saved is not null)
            File.WriteAllBytes(Paths.Config, _saved);
        else if (Directory.Exists(Paths.DataDir))
            File.Delete(Paths.Config);
        if (!_dirExisted && Directory.Exists(Paths.DataDir) && !Directory.EnumerateFileSystemEntries(Paths.DataDir).Any())
            Directory.Delete(Paths.DataDir);
    }

    [Fact]
    public void AppConfig_LoadReadsWhatSaveWrote()
    {
        new AppConfig { GraceHours = 5, DnsV4 = ["9.9.9.9"] }.Save();
        AppConfig loaded = AppConfig.Load();
        Assert.Equal(5, loaded.GraceHours);
        Assert.Equal(new[] { "9.9.9.9" }, loaded.DnsV4);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("[1, 2]")]
    public void AppConfig_LoadFallsBackToDefaults(string? content)
    {
        Directory.CreateDirectory(Paths.DataDir);
        if (content is null)
            File.Delete(Paths.Config);
        else
            File.WriteAllText(Paths.Config, content);
        Assert.Equal(JsonSerializer.Serialize(new AppConfig()), JsonSerializer.Serialize(AppConfig.Load()));
    }
}
