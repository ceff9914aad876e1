namespace Blocker.Agent;

/// <summary>Knows the web browsers by their process names.</summary>
internal static class BrowserGuard
{
    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "chromium", "iexplore",
        "librewolf", "waterfox", "floorp", "zen", "arc",
    };

    /// <summary>Whether a process name (without ".exe", as Native.ProcessName gives it) is a browser's.</summary>
    public static bool IsBrowserProcess(string process) => Browsers.Contains(process);
}
