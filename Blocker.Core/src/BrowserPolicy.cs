using Microsoft.Win32;

namespace Blocker.Core;

/// <summary>
/// Pure translation of the toggle flags into HKLM registry entries. No I/O.
/// </summary>
public static class BrowserPolicy
{
    /// <summary>
    /// Value names the service may have written earlier but that Build no longer produces.
    /// </summary>
    public static readonly string[] Retired = { "ForceYouTubeRestrict" };

    public static readonly string[] ChromiumKeys =
    {
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\Microsoft\Edge",
        @"SOFTWARE\Policies\BraveSoftware\Brave",
        @"SOFTWARE\Policies\Chromium",
        @"SOFTWARE\Policies\Vivaldi",
    };

    /// <summary>
    /// Build the managed policy set for the current toggle state. When
    /// <paramref name="enabled"/> is false the list is empty.
    /// </summary>
    public static List<RegEntry> Build(bool enabled, IReadOnlyList<string> extensionForceList)
    {
        // The returned list is the complete desired set, so an empty list means no managed policy
        // at all.
        var e = new List<RegEntry>();
        if (!enabled) return e;

        foreach (var key in ChromiumKeys)
        {
            e.Add(new(key, "ForceGoogleSafeSearch", 1, RegistryValueKind.DWord));
            e.Add(new(key, "DnsOverHttpsMode", "off", RegistryValueKind.String));
            e.Add(new(key, "BrowserGuestModeEnabled", 0, RegistryValueKind.DWord));
            // Edge names its private-window policy InPrivateModeAvailability, while the other
            // Chromium browsers use IncognitoModeAvailability; both get 1 here.
            if (key.EndsWith("Edge", StringComparison.Ordinal))
                e.Add(new(key, "InPrivateModeAvailability", 1, RegistryValueKind.DWord));
            else
                e.Add(new(key, "IncognitoModeAvailability", 1, RegistryValueKind.DWord));
            // Only Edge gets the Bing safe search entry, with value 2.
            if (key.EndsWith("Edge", StringComparison.Ordinal))
                e.Add(new(key, "ForceBingSafeSearch", 2, RegistryValueKind.DWord));
            if (extensionForceList.Count > 0)
            {
                // Force-list value names are 1-based in list order, so three extensions become
                // values "1", "2" and "3" under each browser's ExtensionInstallForcelist subkey.
                for (int i = 0; i < extensionForceList.Count; i++)
                    e.Add(new(key + @"\ExtensionInstallForcelist", (i + 1).ToString(), extensionForceList[i],
                        RegistryValueKind.String));
            }
        }

        // Firefox is written once, outside the loop, with its own value names and a DNSOverHTTPS
        // subkey.
        e.Add(new(@"SOFTWARE\Policies\Mozilla\Firefox", "DisablePrivateBrowsing", 1, RegistryValueKind.DWord));
        e.Add(new(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled", 0, RegistryValueKind.DWord));
        e.Add(new(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked", 1, RegistryValueKind.DWord));
        return e;
    }
}

/// <summary>One HKLM registry value: subkey, value name, data and its kind.</summary>
public sealed record RegEntry(string Key, string Name, object Value, RegistryValueKind Kind);
