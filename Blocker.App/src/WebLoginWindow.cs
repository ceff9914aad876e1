using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Blocker.Core;

namespace Blocker.App;

/// <summary>
/// Logs the user in through the website inside a separate WebView2 profile.
/// The site's own pages run untouched; we watch for the session cookie and
/// pull the token out.
/// </summary>
public partial class WebLoginWindow : Window
{
    /// <summary>
    /// Stored without a trailing slash so "/account/login" appends to a single separator.
    /// </summary>
    readonly string _webBase;
    readonly string _provider;
    readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(700) };
    int _clickAttempts;
    bool _done;

    public string? Token { get; private set; }

    private WebLoginWindow(string webBase, string provider)
    {
        InitializeComponent();
        _webBase = webBase.TrimEnd('/');
        _provider = provider;
        HeadTitle.Text = provider == "apple" ? Localizer.Translate("web.title.apple")
            : provider == "google" ? Localizer.Translate("web.title.google")
            : provider == "facebook" ? Localizer.Translate("web.title.facebook") : Localizer.Translate("web.title.any");
        HeadSub.Text = Localizer.Translate("web.sub");
        OverlayText.Text = Localizer.Translate("web.loading");

        // Each tick awaits independently; a slow cookie read can overlap the next tick, and the
        // _done flag is what stops a second success from running.
        _poll.Tick += async (_, _) => await CheckSignedIn();
        Loaded += async (_, _) => await StartAsync();
        // Stops polling when the window closes, so no tick touches a disposed WebView.
        Closing += (_, _) => _poll.Stop();
    }

    /// <summary>Shows the login window; returns the token or null.</summary>
    public static string? Run(Window? owner, string provider)
    {
        var w = new WebLoginWindow(AppConfig.Load().WebBase, provider);
        // A hidden owner would hide the dialog with it, so the window centers on screen instead.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.ShowDialog();
        return w.Token;
    }

    /// <summary>True when the WebView2 runtime is installed.</summary>
    public static bool RuntimeAvailable()
    {
        // Passing null asks for the installed runtime; a missing runtime throws rather than
        // returning empty, so both cases map to false.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null)); }
        catch { return false; }
    }

    static string ProfileDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TeltaTecBlocker", "web-login");

    async Task StartAsync()
    {
        try
        {
            // A dedicated user-data folder keeps this login's cookies and storage apart from any
            // other WebView2 profile the app uses.
            var env = await CoreWebView2Environment.CreateAsync(null, ProfileDir);
            await Web.EnsureCoreWebView2Async(env);
            var core = Web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;

            // Only https pages (and about:) may load in the embedded view.
            core.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    && !e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            core.NavigationCompleted += async (_, e) =>
            {
                // Any failed navigation, including one cancelled by the https filter, replaces the
                // page with the error overlay.
                if (!e.IsSuccess) { Fail(Localizer.Translate("web.error")); return; }
                Overlay.Visibility = Visibility.Collapsed;
                // Re-runs on every completed navigation, and each run resets the attempt counter
                // to zero.
                if (_provider is "google" or "apple" or "facebook")
                    await TryClickProviderAsync();
            };
            core.NewWindowRequested += (_, e) => { e.Handled = false; };

            // Always a clean form: no previous/parallel session can win the race.
            core.CookieManager.DeleteAllCookies();
            Web.Source = new Uri(_webBase + "/account/login");
            _poll.Start();
        }
        catch (Exception ex)
        {
            Fail(Localizer.Translate("web.error") + "\n" + ex.Message);
        }
    }

    async Task TryClickProviderAsync()
    {
        // At most 8 tries spaced 900 ms apart, about 7 seconds, stopping early once a click lands
        // or sign-in is done.
        _clickAttempts = 0;
        while (_clickAttempts < 8 && !_done)
        {
            await Task.Delay(900);
            try
            {
                // The buttons may render a beat after load — keep trying briefly.
                var js = $@"(function(p){{var els=[].slice.call(document.querySelectorAll('button,a,div[role=button],[class*=google],[class*=apple]'));var el=els.find(function(e){{var t=((e.innerText||'')+' '+(e.getAttribute('aria-label')||'')+' '+(e.getAttribute('title')||'')).toLowerCase();return t.indexOf(p)>=0;}});if(el){{el.click();return true;}}return false;}})({JsonSerializer.Serialize(_provider)})";
                var r = await Web.CoreWebView2.ExecuteScriptAsync(js);
                // ExecuteScriptAsync returns the JSON form of the result, so a successful click
                // comes back as the text "true".
                if (r == "true") break;
            }
            catch { /* page moved on mid-poll — try again */ }
            _clickAttempts++;
        }
    }

    async Task CheckSignedIn()
    {
        if (_done || Web.CoreWebView2 == null) return;
        try
        {
            var cookies = await Web.CoreWebView2.CookieManager.GetCookiesAsync(_webBase);
            var raw = cookies.FirstOrDefault(c => c.Name == "Abp.AuthToken");
            // The cookie value is URL-encoded; it is decoded before the structural check.
            var token = raw == null ? null : Uri.UnescapeDataString(raw.Value);
            if (!LooksLikeValidToken(token)) return;

            // Set before the awaits below so ticks that arrive during the clear-up return at once.
            _done = true;
            Token = token;
            _poll.Stop();
            // Wipe the session cookies and, best-effort, the whole WebView2
            // storage so nothing is left behind in the web-login profile.
            Web.CoreWebView2.CookieManager.DeleteAllCookies();
            try { await Web.CoreWebView2.Profile.ClearBrowsingDataAsync(); } catch { }
            // Setting DialogResult closes the modal window, and Run then returns Token.
            DialogResult = true;
        }
        catch { /* cookie store busy — next tick */ }
    }

    /// <summary>
    /// The token must look structurally like a real API token (three
    /// non-empty base64url parts) and, when it carries an expiry, stay valid
    /// for more than 30 seconds.
    /// </summary>
    internal static bool LooksLikeValidToken(string? t)
    {
        if (string.IsNullOrWhiteSpace(t)) return false;
        var parts = t.Split('.');
        if (parts.Length != 3 || parts.Any(string.IsNullOrEmpty)) return false;
        try
        {
            var p = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the base64 padding that base64url drops; a 10-character segment gets 2 '='
            // and becomes 12.
            p = p.PadRight(p.Length + (4 - p.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(p));
            if (doc.RootElement.TryGetProperty("exp", out var exp))
                return exp.GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30;
            // A token with no exp claim is accepted.
            return true;
        }
        catch { return false; }
    }

    private void Fail(string message)
    {
        OverlayIcon.Text = "⚠";
        OverlayText.Text = message;
        OverlayBtn.Content = Localizer.Translate("dlg.close");
        OverlayBtn.Visibility = Visibility.Visible;
        Overlay.Visibility = Visibility.Visible;
    }

    private void Overlay_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Opens the login page, waits for it to settle and reports any popups
    /// that were requested, the text of an open dialog, and the page's URL,
    /// title and visible buttons.
    /// </summary>
    public static async Task<string> SelfTest(string provider)
    {
        var w = new WebLoginWindow(AppConfig.Load().WebBase, provider);
        w.Show();
        // Waits up to 40 × 300 ms, about 12 seconds, for the WebView2 core to be created.
        for (int i = 0; i < 40 && w.Web.CoreWebView2 == null; i++) await Task.Delay(300);
        if (w.Web.CoreWebView2 == null)
        {
            w.Close();
            return "WebView2 did not start: " + w.OverlayText.Text;
        }
        var popups = new List<string>();
        // The handler is only attached once the core exists, so popups requested before this point
        // are not listed.
        w.Web.CoreWebView2.NewWindowRequested += (_, e) => popups.Add(e.Uri);
        // Gives the page 11 seconds to load and for any automatic provider click to happen before
        // it is inspected.
        await Task.Delay(11000);
        var dlg = await w.Web.CoreWebView2.ExecuteScriptAsync(
            "(function(){var d=document.querySelector('.swal2-popup,.modal.show,[role=dialog],.cdk-overlay-pane');return d?d.innerText.slice(0,300):''})()");
        var pop = string.Join(" | ", popups);
        var info = await w.Web.CoreWebView2.ExecuteScriptAsync(
            "JSON.stringify({url:location.href,title:document.title,buttons:[].slice.call(document.querySelectorAll('button,a,div[role=button]')).map(function(e){return (e.innerText||e.getAttribute('aria-label')||'').trim().slice(0,40)}).filter(Boolean).slice(0,25)})");
        var result = "popups=" + pop + " dialog=" + dlg + " ::: " + info;
        w.Close();
        return result;
    }
}
