using System.Diagnostics;

namespace Blocker.Agent;

/// <summary>
/// The agent's start. The installer's HKLM Run value TeltaTecAgent starts it at each sign-in;
/// each user session gets one agent. It runs the settings sync, the picture protection and the
/// Telegram guard, and the UI thread they post their windows to.
/// </summary>
internal static class Program
{
    private const string Restart = "--restart";

    [STAThread]
    private static void Main(string[] args)
    {
        // A Local\ name is per session, so a second start in the same session ends here. A restart
        // waits a few seconds for the ending agent to let go of it (abandoned counts as taken).
        using var one = new Mutex(true, @"Local\TeltaTecAgent", out bool first);
        if (!first && args.Contains(Restart))
            try { first = one.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { first = true; }
        if (!first) return;
        // BlurGuard's watchdog ends the agent with exit code 3; a new agent then starts in this session.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (Environment.ExitCode == 3)
                Process.Start(Environment.ProcessPath!, [.. args.Where(a => a != Restart), Restart]);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => AgentLog.Write("agent: stopped by " + e.ExceptionObject);
        // Per-monitor pixels everywhere, so window rectangles, screen shots and covers agree.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var state = new AgentState();
        using var stop = new CancellationTokenSource();
        // On the thread pool, so its awaits do not come back to the UI thread.
        _ = Task.Run(() => state.SyncLoop(stop.Token));
        // A hidden control on this thread; its handle lets BlurGuard post its overlay work here.
        using var ui = new Control();
        _ = ui.Handle;
        var blur = new BlurGuard(state, ui);
        var telegram = new TelegramGuard(state);
        AgentLog.Write("agent: started");
        Toast.Show(Msg.Started);
        Application.Run();
        blur.Stop();
        telegram.Stop();
        stop.Cancel();
    }
}
