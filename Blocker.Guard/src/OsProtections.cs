using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Blocker.Core;
using Microsoft.Win32;
using Serilog;

namespace Blocker.Guard;

/// <summary>
/// The OS protections the toggles ask for: the hosts file, the adapters' DNS and the browser
/// policy. Each round puts back what was changed behind the guard's back and reports it.
/// </summary>
public sealed class OsProtections(GuardCore core)
{
    public const string HostsBegin = "# TeltaTec Blocker begin";
    public const string HostsEnd = "# TeltaTec Blocker end";
    private static string HostsPath => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    private readonly object _round = new();
    /// <summary>kind → the on/off state last applied.</summary>
    private readonly Dictionary<string, bool> _applied = new();
    private bool _skipLogged;

    public void Apply()
    {
        lock (_round)
        {
            core.ApplyProtectionsIfNeeded();
            if (!OperatingSystem.IsWindows())
            {
                if (!_skipLogged) Log.Information("Hosts file, DNS and browser policy skipped: Windows only");
                _skipLogged = true;
                return;
            }
            Check("hosts", core.IsEnabled(Settings.AdultSites), on => ApplyHosts(HostsPath, on, core.Blocklist()));
            Check("dns", core.IsEnabled(Settings.Dns), on => ApplyDns(on, core.Config));
            var extensions = core.ForcedExtensions();
            Check("policy", core.IsEnabled(Settings.BrowserPolicy),
                on => ApplyPolicy(BrowserPolicy.Build(on, extensions), extensions));
        }
    }

    private void Check(string kind, bool on, Func<bool, bool> apply)
    {
        bool changed;
        try { changed = apply(on); }
        catch (Exception ex) { Log.Warning(ex, "{Kind} could not be applied", kind); return; }
        // A change needed while the toggle stayed as it was means something undid it.
        if (changed && _applied.TryGetValue(kind, out var was) && was == on)
            _ = core.ReportTamperAsync(kind, $"{kind} was changed outside TeltaTec and has been put back");
        _applied[kind] = on;
    }

    /// <summary>Removes everything the protections wrote (--cleanup).</summary>
    public static void Cleanup()
    {
        if (!OperatingSystem.IsWindows())
        {
            Log.Information("Cleanup of hosts file, DNS and browser policy skipped: Windows only");
            return;
        }
        var cfg = AppConfig.Load();
        foreach (var (kind, undo) in new (string, Func<bool>)[]
        {
            ("hosts", () => ApplyHosts(HostsPath, false, [])),
            ("dns", () => ApplyDns(false, cfg)),
            ("policy", () => ApplyPolicy([], cfg.ExtensionForceList.Split('|', StringSplitOptions.RemoveEmptyEntries))),
        })
        {
            try { undo(); Log.Information("{Kind} restored", kind); }
            catch (Exception ex) { Log.Warning(ex, "{Kind} could not be restored", kind); }
        }
    }

    /// <summary>On: the domains between the guard's marker lines; off: no marker block. Lines
    /// outside the block are kept. Returns whether the file had to be changed.</summary>
    public static bool ApplyHosts(string path, bool on, IEnumerable<string> domains)
    {
        string old = File.Exists(path) ? File.ReadAllText(path) : "";
        var kept = new List<string>();
        bool inside = false, hadBlock = false;
        foreach (var line in old.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (line == HostsBegin) { inside = hadBlock = true; continue; }
            if (line == HostsEnd) { inside = false; continue; }
            if (!inside) kept.Add(line);
        }
        if (!on && !hadBlock) return false;
        while (kept.Count > 0 && kept[^1].Length == 0) kept.RemoveAt(kept.Count - 1);
        if (on)
        {
            kept.Add(HostsBegin);
            kept.AddRange(domains.Select(d => d.Trim()).Where(d => d.Length > 0).Select(d => "0.0.0.0 " + d));
            kept.Add(HostsEnd);
        }
        string fresh = kept.Count == 0 ? "" : string.Join("\r\n", kept) + "\r\n";
        if (fresh == old) return false;
        File.WriteAllText(path, fresh);
        return true;
    }

    /// <summary>On: AppConfig's DNS servers on every active adapter; off: adapters that use them
    /// go back to automatic. Returns whether an adapter had to be changed.</summary>
    [SupportedOSPlatform("windows")]
    private static bool ApplyDns(bool on, AppConfig cfg)
    {
        bool changed = false;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)))
        {
            var current = ni.GetIPProperties().DnsAddresses.Select(a => a.ToString()).ToList();
            bool v6 = ni.Supports(NetworkInterfaceComponent.IPv6);
            if (on)
            {
                if (cfg.DnsV4.All(current.Contains) && (!v6 || cfg.DnsV6.All(current.Contains))) continue;
                SetDns(ni.Name, "ipv4", cfg.DnsV4);
                if (v6) SetDns(ni.Name, "ipv6", cfg.DnsV6);
            }
            else
            {
                if (!cfg.DnsV4.Concat(cfg.DnsV6).Any(current.Contains)) continue;
                SystemOps.Run("netsh", $"interface ipv4 set dnsservers name=\"{ni.Name}\" source=dhcp");
                if (v6) SystemOps.Run("netsh", $"interface ipv6 set dnsservers name=\"{ni.Name}\" source=dhcp");
            }
            changed = true;
        }
        return changed;
    }

    private static void SetDns(string adapter, string family, string[] servers)
    {
        for (int i = 0; i < servers.Length; i++)
            SystemOps.Run("netsh", i == 0
                ? $"interface {family} set dnsservers name=\"{adapter}\" source=static address={servers[i]} register=primary validate=no"
                : $"interface {family} add dnsservers name=\"{adapter}\" address={servers[i]} index={i + 1} validate=no");
    }

    /// <summary>Writes the wanted values into HKLM and removes the ones Build no longer produces
    /// and the retired ones. Returns whether a value had to be changed.</summary>
    [SupportedOSPlatform("windows")]
    private static bool ApplyPolicy(List<RegEntry> wanted, IReadOnlyList<string> extensions)
    {
        bool changed = false;
        foreach (var e in wanted)
        {
            using var k = Registry.LocalMachine.CreateSubKey(e.Key);
            if (k.GetValue(e.Name) is { } cur && cur.ToString() == e.Value.ToString() && k.GetValueKind(e.Name) == e.Kind)
                continue;
            k.SetValue(e.Name, e.Value, e.Kind);
            changed = true;
        }
        var stale = BrowserPolicy.Build(true, extensions).Select(e => (e.Key, e.Name))
            .Concat(BrowserPolicy.ChromiumKeys.SelectMany(key => BrowserPolicy.Retired.Select(n => (key, n))))
            .Except(wanted.Select(e => (e.Key, e.Name)));
        foreach (var (key, name) in stale)
        {
            using var k = Registry.LocalMachine.OpenSubKey(key, writable: true);
            if (k?.GetValue(name) is null) continue;
            k.DeleteValue(name, false);
            changed = true;
        }
        return changed;
    }
}
