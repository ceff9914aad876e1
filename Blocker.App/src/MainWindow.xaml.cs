using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Blocker.Core;

namespace Blocker.App;

/// <summary>
/// The main window: the sign-in page while signed out, else a navigation column and one page.
/// Every page is built in code from the guard's last `state`, so a refresh, a language switch, the
/// self-test and the screenshots all build pages the same way. Closing only hides the window; the
/// tray brings it back.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The navigation's pages, in order; "nav." + name is each one's label.</summary>
    static readonly string[] Pages = ["dash", "prot", "kw", "req", "partner", "log", "set"];

    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    GuardState? _state;     // the last answer to `state`; null until the guard first answers
    bool _down;             // the last `state` got no answer
    string _page = "dash";  // the navigation page shown while signed in
    string? _seen;          // what the last redraw was drawn from, to skip redraws that change nothing
    bool _signing;          // a sign-in token is with the guard
    string _kwDraft = "";   // the keyword being typed survives a redraw
    /// <summary>Set while SelfTest or Shots draw: pages read their data from it and ask the guard
    /// nothing.</summary>
    PipeResponse? _sample;
    /// <summary>Keys Translate gave back unchanged, i.e. missing from both tables.</summary>
    readonly HashSet<string> _missing = [];

    public MainWindow()
    {
        InitializeComponent();
        // The self-test switches build this window before App applies a theme; the pages need
        // its brushes.
        if (TryFindResource("Brand") == null) (Application.Current as App)?.ApplyTheme();
        foreach (var p in Pages)
        {
            var r = new RadioButton { Tag = p, GroupName = "nav", Style = (Style)FindResource("Nav") };
            r.Click += (_, _) => Draw(p);
            NavList.Children.Add(r);
        }
        _timer.Tick += async (_, _) => await RefreshAsync(false);
        IsVisibleChanged += (_, _) => { if (IsVisible) _timer.Start(); else _timer.Stop(); };
        Draw();
    }

    /// <summary>Hides instead of closing, so the tray can show the same window again;
    /// Application.Shutdown still closes it.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    /// <summary>Reads `state` again and redraws the page.</summary>
    public void Refresh() => _ = RefreshAsync(true);

    /// <summary>Asks for `state`. The timer (all = false) redraws only when the answer changed, and
    /// then the pages that load their own lists only when signing in or out changed.</summary>
    async Task RefreshAsync(bool all)
    {
        var a = await Ask(new PipeRequest { Cmd = PipeCommands.State });
        bool wasIn = _state?.SignedIn == true;
        _down = a?.State == null;
        _state = a?.State ?? _state;
        var seen = JsonSerializer.Serialize(_state) + _down;
        if (!all && seen == _seen) return;
        _seen = seen;
        if (all || wasIn != (_state?.SignedIn == true) || _page is "dash" or "prot" or "kw") Draw();
        else Banner.Visibility = _down ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Draws the banner, the navigation and one page; without a page, the one the state
    /// calls for (nothing but the banner while the guard has never answered). Signed out, the
    /// sign-in page can open Settings, still without the navigation.</summary>
    void Draw(string? page = null)
    {
        page ??= _state == null ? (_down ? "" : "loading") : _state.SignedIn ? _page : "login";
        bool nav = Pages.Contains(page) && _state?.SignedIn == true;
        if (nav) _page = page;
        NavPane.Visibility = nav ? Visibility.Visible : Visibility.Collapsed;
        foreach (RadioButton r in NavList.Children)
        {
            r.Content = T("nav." + r.Tag);
            r.IsChecked = (string)r.Tag == page;
        }
        BannerText.Text = T("svc.down");
        Banner.Visibility = _down ? Visibility.Visible : Visibility.Collapsed;
        Body.Content = page switch
        {
            "dash" => Home(), "prot" => Protection(), "kw" => KeywordsPage(), "req" => RequestsPage(),
            "partner" => PartnerPage(), "log" => LogPage(), "set" => SettingsPage(), "login" => Login(),
            "loading" => Text(T("loading"), brush: "Muted"),
            _ => null,
        };
    }

    // ---- pages ----

    UIElement Login()
    {
        var p = new StackPanel { MaxWidth = 380, Margin = new Thickness(0, 40, 0, 0), IsEnabled = !_signing };
        p.Children.Add(Heading(T("login.title")));
        p.Children.Add(Text(T("login.sub"), brush: "Muted"));
        foreach (var prov in new[] { "google", "apple", "facebook" })
            p.Children.Add(Wide(Btn(T("login." + prov), () => SignIn(prov))));
        p.Children.Add(Text(T("login.or"), brush: "Muted"));
        // Anything but google/apple/facebook opens the site's own sign-in form.
        p.Children.Add(Wide(Btn(T("login.btn"), () => SignIn("email"), primary: true)));
        var create = new Hyperlink(new Run(T("login.create")));
        create.SetResourceReference(TextElement.ForegroundProperty, "Brand");
        create.Click += (_, _) => Open(AppConfig.Load().RegisterUrl);
        var t = Text(T("login.noacct") + " ");
        t.Inlines.Add(create);
        p.Children.Add(t);
        if (_signing) p.Children.Add(Text(T("login.signing"), brush: "Brand"));
        // Language, theme and Test connection, before signing in.
        p.Children.Add(Btn(T("nav.set"), () => { Draw("set"); return Task.CompletedTask; }));
        return p;
    }

    UIElement Home()
    {
        var st = _state ?? new();
        bool on = Settings.Toggles.All(s => st.Toggles.GetValueOrDefault(s, true));
        var p = Stack(Note(T(on ? "home.good" : "home.partial"), on ? "Ok" : "Danger", 20));
        if (!st.StateFresh) p.Children.Add(Note(T("offline.warn"), "Info"));
        p.Children.Add(Card(
            Pair(T("dash.name"), st.Name.Length > 0 ? $"{st.Name} ({st.Email})" : st.Email),
            Pair(T("dash.plan"), T(st.IsPremium ? "home.plan.premium" : "home.plan.free")),
            Pair(T("home.blocked"), st.BlockedToday.ToString()),
            Pair(T("req.synced"), Ago(st.LastSyncUtc))));
        p.Children.Add(Card(Text(T("home.partner"), 16, true),
            Text(st.PartnerEmail ?? T("partner.none")),
            Text(T("home.partner.how"), 12, brush: "Muted")));
        if (!st.IsPremium) p.Children.Add(Note(T("dash.upgrade"), "Brand"));
        return p;
    }

    UIElement Protection()
    {
        var st = _state ?? new();
        var p = Stack(Heading(T("prot.title")));
        if (st.Locked) p.Children.Add(Note(T("prot.locked"), "Brand"));
        foreach (var (group, settings) in new[]
                 { ("group.content", ServerGroups.AccessibilitySettings), ("group.short", ServerGroups.ShortFormSettings) })
            p.Children.Add(Card([Text(T(group), 16, true), Text(T(group + ".d"), 12, brush: "Muted"),
                .. settings.Select(s => Switch(s, st.Toggles.GetValueOrDefault(s, true), "s." + s))]));
        p.Children.Add(Card(Switch(Settings.Uninstall, st.UninstallProtected, "uninstall.title",
            st.IsPremium ? "uninstall.desc.premium" : "uninstall.desc.free")));
        return p;
    }

    UIElement KeywordsPage()
    {
        var st = _state ?? new();
        var box = new TextBox { Text = _kwDraft, Width = 280 };
        box.TextChanged += (_, _) => _kwDraft = box.Text;
        async Task Add()
        {
            if (_kwDraft.Trim().Length == 0) return;
            if (await Do(new PipeRequest { Cmd = PipeCommands.AddKeyword, Text = _kwDraft.Trim() }) != null)
                _kwDraft = "";
            await RefreshAsync(true);
        }
        box.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Add(); };
        var add = new StackPanel { Orientation = Orientation.Horizontal };
        add.Children.Add(box);
        add.Children.Add(Btn(T("kw.add"), Add, primary: true));
        var list = Stack();
        foreach (var w in st.UserKeywords)
            list.Children.Add(Row(Text(w), Btn(T(st.IsPremium ? "kw.request" : "kw.delete"), () => DeleteKeyword(w))));
        if (st.UserKeywords.Count == 0) list.Children.Add(Text(T("kw.empty"), brush: "Muted"));
        return Stack(Heading(T("kw.title")), Text(T("kw.help"), brush: "Muted"),
            Card(Text(T("kw.hint"), 12, brush: "Muted"), add), Card(list));
    }

    UIElement RequestsPage()
    {
        var list = Stack();
        Fill(list, new PipeRequest { Cmd = PipeCommands.Requests }, a => a.Requests is { Count: > 0 } r
            ? r.Select(RequestRow) : [Text(T("req.none"), brush: "Muted")]);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // Both ask the guard, then read `state` again, which draws this page and its list anew.
        buttons.Children.Add(Btn(T("req.refresh"), async () =>
        { await Do(new PipeRequest { Cmd = PipeCommands.Sync }); await RefreshAsync(true); }));
        buttons.Children.Add(Btn(T("req.apply"), async () =>
        { await Do(new PipeRequest { Cmd = PipeCommands.Apply }); await RefreshAsync(true); }, primary: true));
        return Stack(Heading(T("req.title")), Text(T("req.how"), brush: "Muted"), buttons, Card(list));
    }

    UIElement RequestRow(ChangeRequestDto r)
    {
        var what = r.Setting switch
        {
            ServerGroups.ShortForm => T("group.shortform"), ServerGroups.Accessibility => T("group.accessibility"),
            Settings.Uninstall => T("set.uninstall.btn"), _ => r.Reason,
        };
        var when = Ago(r.CreatedUtc) + (r.Count > 1 ? " · " + string.Format(T("req.times"), r.Count) : "");
        var status = r.Status switch
        {
            RequestStatus.Pending => T("req.waiting"), RequestStatus.Approved => T("req.approved"), _ => r.Status,
        };
        return Row(Stack(Text(what, bold: true), Text(when, 12, brush: "Muted")),
            Text(status, bold: true, brush: r.Status == RequestStatus.Approved ? "Ok" : "Brand"));
    }

    UIElement PartnerPage()
    {
        bool premium = _state?.IsPremium == true;
        var box = Stack();
        Fill(box, new PipeRequest { Cmd = PipeCommands.Partner, Text = PipeCommands.PartnerGet }, a => a.Partner switch
        {
            { Status: PartnerStatus.Active or PartnerStatus.Pending } d => [
                Text(T(d.Status == PartnerStatus.Active ? "partner.active" : "partner.pending"), 12, brush: "Ok"),
                Text(d.PartnerEmail ?? "", 16, true), Text(T("partner.server"), 12, brush: "Muted")],
            { UsingDefaultPartner: true } d => [Text(T("partner.default")), Text(d.DefaultPartnerEmail ?? "", bold: true)],
            _ when premium => [Text(T("partner.none")), Btn(T("partner.add.btn"), AddPartner, primary: true)],
            _ => [Text(T("partner.none")), Text(T("partner.premium"), bold: true), Text(T("partner.upgrade"), brush: "Muted")],
        });
        return Stack(Heading(T("partner.title")), Card(box), Card(Text(T("partner.how"))),
            Card(Text(T("partner.sees"), bold: true), Text(T("partner.sees.t"), brush: "Muted"),
                Text(T("partner.cannot"), bold: true), Text(T("partner.cannot.t"), brush: "Muted")));
    }

    UIElement LogPage()
    {
        var list = Stack();
        Fill(list, new PipeRequest { Cmd = PipeCommands.Log }, a => (a.Log ?? []).Select(l => Text(l, 13)));
        return Stack(Heading(T("log.title")), Note(T("log.priv"), "Info"), Card(list));
    }

    UIElement SettingsPage()
    {
        var prefs = UserPrefs.Load();
        var theme = Choice(prefs.Theme == "dark" ? "dark" : "light", v =>
        {
            prefs.Theme = v;
            prefs.Save();
            (Application.Current as App)?.ApplyTheme();
        }, ("light", T("set.light")), ("dark", T("set.dark")));
        // Each language is named in itself, as pickers do; the Localizer has no entry for them.
        var lang = Choice(Localizer.Lang, v =>
        {
            prefs.Lang = Localizer.Lang = v;
            prefs.Save();
            Draw("set");
        }, ("en", "English"), ("bn", "বাংলা"));

        var service = Text("", 13, brush: "Muted");
        async Task Test()
        {
            service.Text = T("srv.testing");
            var a = await Ask(new PipeRequest { Cmd = PipeCommands.Ping });
            service.Text = a == null ? T("svc.down") : a.Message ?? a.Error ?? "";
        }
        return Stack(Heading(T("set.title")),
            Card(Text(T("set.theme"), bold: true), theme, Text(T("set.lang"), bold: true), lang),
            Card(Text(T("srv.title"), 16, true), Pair(T("srv.app"), AppConfig.Load().LustApiBase),
                Text(T("srv.service"), brush: "Muted"), service, Btn(T("srv.test"), Test)),
            Card(Text(T("set.privacy"), bold: true), Text(T("set.privacy.t"), 12, brush: "Muted")),
            // Signed out, this page was opened from the sign-in page and leads back to it.
            Card(_state?.SignedIn == true ? Btn(T("set.signout"), SignOut)
                : Btn(T("login.btn"), () => { Draw("login"); return Task.CompletedTask; }, primary: true)),
            Card(Text(T("set.uninstall"), 16, true), Text(T("set.uninstall.t"), 12, brush: "Muted"),
                Btn(T("set.uninstall.btn"), () => { Uninstall(); return Task.CompletedTask; })));
    }

    // ---- actions ----

    async Task SignIn(string provider)
    {
        if (!WebLoginWindow.RuntimeAvailable())
        {
            BrandDialog.Show(this, T("web.norun.title"), T("web.norun"));
            return;
        }
        var token = WebLoginWindow.Run(this, provider);
        if (token == null) return;
        _signing = true;
        Draw("login");
        try { await Do(new PipeRequest { Cmd = PipeCommands.Login, Token = token }); }
        finally { _signing = false; }
        await RefreshAsync(true);
    }

    /// <summary>A switch sends `set`; a change that needs the partner becomes a request.</summary>
    async Task SetAsync(string setting, bool on)
    {
        var a = await Do(new PipeRequest { Cmd = PipeCommands.Set, Setting = setting, On = on });
        if (a?.NeedsApproval == true) await RequestAsync(setting);
        // Redrawn in every case, so a refused switch flips back to what the guard holds.
        await RefreshAsync(true);
    }

    async Task DeleteKeyword(string word)
    {
        var hash = KeywordMatcher.Hash(word);
        var a = await Do(new PipeRequest { Cmd = PipeCommands.DeleteKeyword, Text = hash });
        if (a?.NeedsApproval == true) await RequestAsync(Settings.KeywordDeletePrefix + hash);
        await RefreshAsync(true);
    }

    /// <summary>Asks req.confirm; on yes sends `request` for the setting and says req.sent.</summary>
    async Task RequestAsync(string setting)
    {
        if (!BrandDialog.Show(this, T("req.dialog.title"), T("req.confirm"), DialogKind.Question,
                T("dlg.send"), T("req.dialog.cancel"))) return;
        if (await Do(new PipeRequest { Cmd = PipeCommands.Request, Setting = setting }) != null)
            BrandDialog.Show(this, T("req.dialog.title"), T("req.sent"), DialogKind.Success);
    }

    async Task AddPartner()
    {
        if (await Do(new PipeRequest { Cmd = PipeCommands.Partner, Text = PipeCommands.PartnerAdd }) != null)
            await RefreshAsync(true);
    }

    /// <summary>The guard refuses `logout` while uninstall protection holds.</summary>
    async Task SignOut()
    {
        var a = await Ask(new PipeRequest { Cmd = PipeCommands.Logout });
        if (a == null) Error(T("svc.down"));
        else if (!a.Ok) Locked("signout.title", "signout.blocked.");
        await RefreshAsync(true);
    }

    void Uninstall()
    {
        if (_state?.UninstallProtected == true) { Locked("uninstall.blocked.title", "uninstall.blocked."); return; }
        var exe = Path.Combine(AppContext.BaseDirectory, "DranoDex.exe");
        if (!File.Exists(exe)) { Error(T("uninstaller.missing")); return; }
        try { Process.Start(new ProcessStartInfo(exe, "--uninstall") { UseShellExecute = true, Verb = "runas" }); }
        catch (Exception ex) { Error(T("err"), ex.Message); }   // e.g. the elevation prompt was declined
    }

    /// <summary>Explains a lock by plan ("free"/"premium" ends the text key) and offers the
    /// Protection page.</summary>
    void Locked(string title, string textPrefix)
    {
        if (BrandDialog.Show(this, T(title), T(textPrefix + (_state?.IsPremium == true ? "premium" : "free")),
                DialogKind.Lock, T("dlg.openprot"), T("dlg.close")))
            Draw("prot");
    }

    void Error(string message, string? detail = null) =>
        BrandDialog.Show(this, T("err.title"), message, DialogKind.Error, detail: detail);

    void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Error(T("err"), ex.Message); }
    }

    // ---- the pipe ----

    /// <summary>One exchange with the guard; null when it did not answer.</summary>
    static async Task<PipeResponse?> Ask(PipeRequest r)
    {
        try { return await PipeClient.AskAsync(r); }
        catch { return null; }
    }

    /// <summary>An exchange for an action: no answer shows svc.down and a refusal the guard's error,
    /// both as null; an answer that needs the partner's approval comes back to the caller.</summary>
    async Task<PipeResponse?> Do(PipeRequest r)
    {
        var a = await Ask(r);
        if (a != null && (a.Ok || a.NeedsApproval)) return a;
        Error(a == null ? T("svc.down") : a.Error ?? T("err"));
        return null;
    }

    /// <summary>Fills a list from one answer of the guard, or says svc.down. While a self-test
    /// draws, the sample answer fills it at once.</summary>
    void Fill(Panel into, PipeRequest r, Func<PipeResponse, IEnumerable<UIElement>> rows)
    {
        if (_sample != null) { Put(rows(_sample)); return; }
        _ = Load();
        async Task Load()
        {
            var a = await Ask(r);
            Put(a == null ? [Text(T("svc.down"), brush: "Danger")] : rows(a));
        }
        void Put(IEnumerable<UIElement> items)
        {
            into.Children.Clear();
            foreach (var e in items) into.Children.Add(e);
        }
    }

    // ---- self-tests ----

    /// <summary>Builds every page in both languages from a sample state, and the Settings page the
    /// sign-in page's link opens signed out; "OK", or one line naming each page that threw and each
    /// text key missing from the Localizer.</summary>
    public string SelfTest()
    {
        var fails = new List<string>();
        _missing.Clear();
        WithSample(() =>
        {
            foreach (var lang in new[] { "en", "bn" })
            {
                Localizer.Lang = lang;
                foreach (var (p, signedIn) in Pages.Append("login").Select(p => (p, true)).Append(("set", false)))
                {
                    _state!.SignedIn = signedIn;
                    try { Draw(p); UpdateLayout(); }
                    catch (Exception ex)
                    { fails.Add($"{lang}/{p}{(signedIn ? "" : " signed out")}: {ex.GetType().Name} {ex.Message}"); }
                }
            }
        });
        fails.AddRange(_missing.Select(k => "no text for " + k));
        return fails.Count == 0 ? "OK" : "FAIL: " + string.Join("; ", fails);
    }

    /// <summary>Asks the running guard for `state` and `ping`; one line of what came back.</summary>
    public async Task<string> SelfTestLive()
    {
        var s = await Ask(new PipeRequest { Cmd = PipeCommands.State });
        var p = await Ask(new PipeRequest { Cmd = PipeCommands.Ping });
        var st = s?.State;
        return "state: " + (st == null ? "no answer" : $"version {st.Version}, signed in {st.SignedIn}, premium {st.IsPremium}, " +
                $"fresh {st.StateFresh}, {st.Keywords.Count} keywords, toggles " +
                string.Join(" ", st.Toggles.Select(t => t.Key + "=" + (t.Value ? "on" : "off"))))
            + " | ping: " + (p == null ? "no answer" : p.Message ?? p.Error);
    }

    /// <summary>Renders each page, drawn from the sample state, to PREFIX{lang}-{max|normal}-{page}.png,
    /// as BrandDialog.Snapshot does, and through it the lock dialog Locked shows a premium account
    /// to PREFIX{lang}-{max|normal}-dialog.png.</summary>
    public void Shots(string prefix, bool maximized, string lang)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(prefix + "x"));
        if (dir != null) Directory.CreateDirectory(dir);
        var state = WindowState;
        var mode = maximized ? "max" : "normal";
        WindowState = maximized ? WindowState.Maximized : WindowState.Normal;
        WithSample(() =>
        {
            Localizer.Lang = lang;
            foreach (var p in Pages.Append("login"))
            {
                Draw(p);
                UpdateLayout();
                var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(this);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var fs = File.Create($"{prefix}{lang}-{mode}-{p}.png");
                enc.Save(fs);
            }
            BrandDialog.Snapshot($"{prefix}{lang}-{mode}-dialog.png", T("uninstall.blocked.title"),
                T("uninstall.blocked.premium"), DialogKind.Lock, T("dlg.openprot"), T("dlg.close"), null);
        });
        WindowState = state;
    }

    /// <summary>Runs a drawing action on the sample answers, then puts back the state, language and
    /// page it found and draws them again.</summary>
    void WithSample(Action draw)
    {
        var (state, down, lang, page) = (_state, _down, Localizer.Lang, _page);
        _sample = Sample();
        (_state, _down) = (_sample.State, false);
        try { draw(); }
        finally
        {
            _sample = null;
            (_state, _down, Localizer.Lang, _page) = (state, down, lang, page);
            Draw();
        }
    }

    /// <summary>A premium account with one switch off, one keyword, one request, a partner and a
    /// stale sync, so every page draws its fuller form.</summary>
    static PipeResponse Sample() => new()
    {
        Ok = true,
        Message = "OK (sample)",
        State = new GuardState
        {
            SignedIn = true, Email = "user@example.com", Name = "Sample", IsPremium = true, Locked = true,
            UninstallProtected = true, PartnerEmail = "partner@example.com", BlockedToday = 3,
            LastSyncUtc = DateTime.UtcNow.AddHours(-2), Toggles = new() { [Settings.TikTok] = false },
            UserKeywords = ["sample"],
        },
        Requests = [new ChangeRequestDto { Setting = "shortform", Reason = "Short videos", Count = 2,
            CreatedUtc = DateTime.UtcNow.AddMinutes(-30) }],
        Log = [$"{DateTime.Now:yyyy-MM-dd HH:mm}  Keyword added"],
        Partner = new PartnerDto { Status = "Active", PartnerEmail = "partner@example.com" },
    };

    // ---- building blocks ----

    string T(string key)
    {
        var s = Localizer.Translate(key);
        if (s == key) _missing.Add(key);
        return s;
    }

    string Ago(DateTime? utc)
    {
        if (utc == null) return "";
        var d = DateTime.UtcNow - utc.Value;
        return d.TotalMinutes < 1 ? T("ago.now")
            : d.TotalHours < 1 ? $"{(int)d.TotalMinutes} {T("ago.min")}"
            : d.TotalDays < 1 ? $"{(int)d.TotalHours} {T("ago.hour")}"
            : $"{(int)d.TotalDays} {T("ago.day")}";
    }

    /// <summary>Wrapping text; brush names a theme brush, looked up dynamically.</summary>
    static TextBlock Text(string s, double size = 14, bool bold = false, string? brush = null)
    {
        var t = new TextBlock { Text = s, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        if (bold) t.FontWeight = FontWeights.SemiBold;
        if (brush != null) t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    static TextBlock Heading(string s)
    {
        var t = Text(s, 22, true);
        t.Margin = new Thickness(0, 0, 0, 14);
        return t;
    }

    static StackPanel Stack(params UIElement[] items)
    {
        var p = new StackPanel();
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    Border Card(params UIElement[] items) => new() { Style = (Style)FindResource("Card"), Child = Stack(items) };

    /// <summary>A tinted box: kind is Ok, Danger or Info (over its "Bg" brush) or Brand (over BrandTint).</summary>
    static Border Note(string s, string kind, double size = 14)
    {
        var b = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 6),
            Margin = new Thickness(0, 0, 0, 14), Child = Text(s, size, true, kind) };
        b.SetResourceReference(Border.BackgroundProperty, kind == "Brand" ? "BrandTint" : kind + "Bg");
        return b;
    }

    /// <summary>A label and its value on one line.</summary>
    static DockPanel Pair(string label, string value)
    {
        var l = Text(label, brush: "Muted");
        l.Width = 180;
        var d = new DockPanel();
        DockPanel.SetDock(l, Dock.Left);
        d.Children.Add(l);
        d.Children.Add(Text(value, bold: true));
        return d;
    }

    /// <summary>Content on the left, one element on the right.</summary>
    static DockPanel Row(UIElement left, FrameworkElement right)
    {
        var d = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        right.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(right, Dock.Right);
        d.Children.Add(right);
        d.Children.Add(left);
        return d;
    }

    DockPanel Switch(string setting, bool on, string titleKey, string? descKey = null)
    {
        var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = on, Margin = new Thickness(16, 0, 0, 0) };
        sw.Click += async (_, _) => await SetAsync(setting, sw.IsChecked == true);
        return Row(Stack(Text(T(titleKey), bold: true), Text(T(descKey ?? titleKey + ".d"), 12, brush: "Muted")), sw);
    }

    /// <summary>A button that stays disabled while its action runs.</summary>
    Button Btn(string text, Func<Task> click, bool primary = false)
    {
        var b = new Button { Content = text };
        if (primary) b.Style = (Style)FindResource("Primary");
        b.Click += async (_, _) =>
        {
            b.IsEnabled = false;
            try { await click(); }
            finally { b.IsEnabled = true; }
        };
        return b;
    }

    static Button Wide(Button b)
    {
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.Margin = new Thickness(0, 4, 0, 4);
        return b;
    }

    static StackPanel Choice(string current, Action<string> pick, params (string Value, string Text)[] options)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var group = Guid.NewGuid().ToString();
        foreach (var (value, text) in options)
        {
            var r = new RadioButton { Content = text, GroupName = group, IsChecked = value == current };
            r.Click += (_, _) => pick(value);
            row.Children.Add(r);
        }
        return row;
    }
}
