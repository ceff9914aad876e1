using System.Windows.Automation;
using System.Text.RegularExpressions;
using Blocker.Core;

namespace Blocker.Agent;

/// <summary>Blocks Telegram in-app search and keeps the 18+ (disable filtering) switch off.</summary>
/// <remarks>Desktop Telegram (Qt) search can't be intercepted at the web level, so it is
/// cancelled in place: whatever is typed into it is cleared and the search panel closed, once
/// per moment even while Telegram keeps the focus. The 18+ switch is a client-side setting;
/// while Telegram is in front it is flipped off through its own UI (UIA). Runs only while
/// keywords are on.</remarks>
internal sealed class TelegramGuard
{
    private readonly AgentState _state;
    private volatile bool _stop;
    private long _lastSearchToast, _lastAdultToast, _lastAdultScan;

    public TelegramGuard(AgentState state)
    {
        _state = state;
        new Thread(Loop) { IsBackground = true, Name = "TelegramGuard", Priority = ThreadPriority.BelowNormal }.Start();
    }

    public void Stop() => _stop = true;

    internal static bool IsTelegram(string process, string title)
    {
        if (process is "telegram" or "telegram desktop" or "ayugram" or "kotatogram"
            or "64gram" or "unigram") return true;
        if (!BrowserGuard.IsBrowserProcess(process)) return false;
        // Browsers add " - <browser>" at the end of the title; only the last separator is cut, so
        // a dash earlier in the page title is kept.
        var i = title.LastIndexOf(" - ", StringComparison.Ordinal); // strip the browser name
        // This matches "Telegram", "Telegram Web", "Telegram Web A", "Telegram Web K" or "Telegram
        // Web Z", with an optional unread count like "(3) " in front.
        return Regex.IsMatch((i > 0 ? title[..i] : title).Trim(),
            @"^(\(\d+\)\s*)?Telegram( Web( [AKZ])?)?$", RegexOptions.IgnoreCase);
    }

    private void Loop()
    {
        while (!_stop)
        {
            Thread.Sleep(300);
            try
            {
                // The guard does nothing unless keyword blocking is on. The thread keeps looping
                // either way, so switching keywords back on takes effect within one tick.
                if (!_state.Enabled(Settings.Keywords)) continue;
                var hwnd = Native.GetForegroundWindow();
                if (hwnd == IntPtr.Zero) continue;
                if (!IsTelegram(Native.ProcessName(hwnd), Native.Title(hwnd))) continue;

                // 1) cancel search: if the focused control is a search box, empty it and
                //    close the search panel (once per moment)
                Native.GetWindowThreadProcessId(hwnd, out var pid);
                var fe = AutomationElement.FocusedElement;
                // The focused element may belong to another process, such as a popup, so it must
                // come from the same process as the foreground Telegram window.
                if (fe is not null && fe.Current.ProcessId == pid && IsSearchBox(fe))
                {
                    // Clearing the text before Escape means a query typed into the box never
                    // survives; Escape alone only closes the panel. A read-only box is left as it
                    // is, and errors here are swallowed so Escape still goes out.
                    try { if (fe.TryGetCurrentPattern(ValuePattern.Pattern, out var vp)
                                && !((ValuePattern)vp).Current.IsReadOnly)
                            ((ValuePattern)vp).SetValue(""); }
                    catch { }
                    Native.PressEscape();
                    // Escape fires on every 300 ms tick while a search box holds focus, but the
                    // notice and the block count are limited to one per 4 seconds, so one blocked
                    // search is counted once, not once per tick.
                    if (Environment.TickCount64 - _lastSearchToast > 4000)
                    {
                        _lastSearchToast = Environment.TickCount64;
                        Toast.Show(Msg.TelegramSearch);
                        AgentState.ReportBlocked();
                    }
                }

                // 2) keep the 18+ switch off: if the settings panel is open with the
                //    18+ switch on, flip it back (UIA scan of the Telegram window)
                if (Environment.TickCount64 - _lastAdultScan > 1000)
                {
                    _lastAdultScan = Environment.TickCount64;
                    var win = AutomationElement.FromHandle(hwnd);
                    if (win is not null && SwitchAdultOff(win)
                        && Environment.TickCount64 - _lastAdultToast > 4000)
                    {
                        _lastAdultToast = Environment.TickCount64;
                        Toast.Show(Msg.TelegramAdult);
                        AgentState.ReportBlocked();
                    }
                }
            }
            catch { }
        }
    }

    private static readonly string[] SearchWords = { "search", "অনুসন্ধান", "সার্চ", "খুঁজুন" };

    /// <summary>Search UI: a text box through which a search runs — name, help text, id,
    /// class, or typed content naming search.</summary>
    private static bool IsSearchBox(AutomationElement e)
    {
        var c = e.Current;
        if (c.ControlType != ControlType.Edit && c.ControlType != ControlType.ComboBox
                && c.ControlType != ControlType.Document) return false;
        var t = (c.Name + " " + c.HelpText + " " + c.AutomationId + " " + c.ClassName).ToLowerInvariant();
        if (SearchWords.Any(t.Contains)) return true;
        try
        {
            // This catches boxes with no naming metadata, where the typed text is exactly a search
            // word.
            if (e.TryGetCurrentPattern(ValuePattern.Pattern, out var vp)
                && SearchWords.Any(w => ((ValuePattern)vp).Current.Value.Trim()
                    .Equals(w, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        catch { }
        return false;
    }

    /// <summary>UIA: the settings panel is open — find its 18+ switch (the labelled control, its
    /// next sibling, or its parent) and flip it off. Only acts while the switch is on.</summary>
    private static bool SwitchAdultOff(AutomationElement win)
    {
        var cond = new OrCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.CheckBox),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));
        var items = win.FindAll(TreeScope.Descendants, cond);
        var any = false;
        foreach (AutomationElement it in items)
        {
            string name;
            // An element can vanish between FindAll and reading it; such elements are skipped.
            try { name = it.Current.Name ?? ""; } catch { continue; }
            if (!IsAdultSwitchLabel(name)) continue;
            // Telegram may expose the label, its next sibling or its parent as the toggle, so each
            // is tried in turn. The loop stops at the first one that is on and has been turned
            // off.
            foreach (var cand in new[] { it, TreeWalker.ControlViewWalker.GetNextSibling(it),
                                         TreeWalker.ControlViewWalker.GetParent(it) })
            {
                if (cand is null) continue;
                try
                {
                    // Toggle only fires while the state is On; an Off switch would be flipped back
                    // on by it.
                    if (cand.TryGetCurrentPattern(TogglePattern.Pattern, out var tp)
                        && ((TogglePattern)tp).Current.ToggleState == ToggleState.On)
                    {
                        ((TogglePattern)tp).Toggle();
                        any = true;
                        break;
                    }
                }
                catch { }
            }
        }
        return any;
    }

    /// <summary>The 18+ row of Telegram's settings ("18+" or "disable filtering").</summary>
    internal static bool IsAdultSwitchLabel(string name)
    {
        var n = name.ToLowerInvariant();
        return n.Contains("18+") || n.Contains("disable filtering");
    }
}
