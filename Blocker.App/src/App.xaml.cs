/*
 * Starts the desktop app in one of four modes picked from the command-line arguments. Each of the
 * three self-test flags runs a check, prints its result or exception to the console and shuts
 * down. A normal launch enforces a single instance with a named mutex, and a named event lets a
 * relaunch wake the running copy. It then loads the saved language and theme, builds the main
 * window and adds a tray icon whose menu can reopen it or end the app. On exit the tray icon and
 * mutex are disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using WF = System.Windows.Forms;

namespace Blocker.App;

public partial class App : System.Windows.Application
{
    private WF.NotifyIcon? _tray;
    private MainWindow? _main;
    private Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Contains("--selftest-web"))  // live OAuth button click (--apple/--facebook/--google)
        {
            // The first matching flag wins, so "--apple" beats "--facebook"; with neither present
            // the provider is "google".
            string prov = e.Args.Contains("--apple") ? "apple"
                : e.Args.Contains("--facebook") ? "facebook" : "google";
            // The continuation runs off the UI thread, so Shutdown has to be marshalled back
            // through the Dispatcher.
            WebLoginWindow.SelfTest(prov).ContinueWith(t =>
            {
                Console.WriteLine(t.IsFaulted ? t.Exception!.ToString() : t.Result);
                Dispatcher.Invoke(() => Shutdown());
            });
            return;
        }

        if (e.Args.Contains("--selftest-live"))
        {
            var w = new MainWindow();
            w.Show();
            w.SelfTestLive().ContinueWith(t =>
            {
                Console.WriteLine(t.IsFaulted ? t.Exception!.ToString() : t.Result);
                Dispatcher.Invoke(() => Shutdown());
            });
            return;
        }

        if (e.Args.Contains("--selftest-ui"))
        {
            var w = new MainWindow();
            w.Show();
            // optional: capture screenshots under the given file prefix
            var shotsArg = e.Args.FirstOrDefault(a => a.StartsWith("--shots="));
            if (shotsArg != null)
            {
                // This drops the eight-character "--shots=" prefix, so "--shots=out/ui" gives the
                // prefix "out/ui".
                var prefix = shotsArg[8..];
                w.Shots(prefix, maximized: true, lang: "en");
                w.Shots(prefix, maximized: false, lang: "bn");
            }
            // SelfTest runs synchronously, so shutdown can follow it directly with no
            // continuation.
            Console.WriteLine(w.SelfTest());
            Shutdown();
            return;
        }

        // Single-instance + show signal: a relaunch wakes the running window.
        _single = new Mutex(true, @"TeltaTecBlocker.UI.Single", out bool first);
        // AutoReset means each Set releases one WaitOne and then resets on its own.
        var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset,
            @"TeltaTecBlocker.UI.Show");
        // A second instance only signals the running one and exits before any UI or tray icon is
        // created.
        if (!first)
        {
            showSignal.Set();
            Shutdown();
            return;
        }
        // The loop never ends. It is a background thread so it does not keep the process alive,
        // and it uses BeginInvoke because ShowMain touches objects owned by the UI thread.
        new Thread(() =>
        {
            while (true) { showSignal.WaitOne(); Dispatcher.BeginInvoke(ShowMain); }
        })
        { IsBackground = true, Name = "ShowSignal" }.Start();

        // The language and theme are set before MainWindow is constructed.
        Localizer.Lang = UserPrefs.Load().Lang;
        ApplyTheme();

        _main = new MainWindow();

        _tray = new WF.NotifyIcon
        {
            Text = "TeltaTec Blocker",
            Visible = true,
            Icon = LoadIcon()
        };
        var menu = new WF.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowMain());
        // Despite its label, this item ends the whole application, not just the window.
        menu.Items.Add("Close window", null, (_, _) => Shutdown());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowMain();

        if (!e.Args.Contains("--tray"))      // run-at-login passes --tray → stay hidden
            ShowMain();
    }

    /// <summary>Shows + activates the window (brings a hidden/minimized one forward).</summary>
    private void ShowMain()
    {
        // A signal can arrive after the listener thread starts but before _main is assigned, and
        // this guard covers that gap.
        if (_main == null) return;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized)
            _main.WindowState = WindowState.Normal;
        // Reliable front-push: a brief TopMost
        // flip lets the shell grant foreground focus to our window.
        _main.Topmost = true;
        _main.Activate();
        _main.Topmost = false;
        _main.Refresh();
    }

    public void ApplyTheme()
    {
        // Any stored theme other than "dark", including a missing one, selects the light
        // dictionary.
        var theme = UserPrefs.Load().Theme;
        var uri = new Uri(theme == "dark" ? "Themes/Dark.xaml" : "Themes/Light.xaml", UriKind.Relative);
        var dict = new ResourceDictionary { Source = uri };
        // Clearing first replaces every merged dictionary, so calling this again switches themes
        // at runtime.
        Resources.MergedDictionaries.Clear();
        Resources.MergedDictionaries.Add(dict);
    }

    private static Icon LoadIcon()
    {
        try
        {
            // A missing resource or a failed icon load falls back to the system shield icon.
            var s = GetResourceStream(new Uri("app.ico", UriKind.Relative))?.Stream;
            if (s != null) return new Icon(s);
        }
        catch { /* fallback below */ }
        return SystemIcons.Shield;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray icon is disposed explicitly so it is removed from the notification area.
        _tray?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }
}
