using System.ServiceProcess;
using Blocker.Core;
using Serilog;

namespace Blocker.Guard;

/// <summary>
/// TeltaTec.Guard: no arguments is the protection service (TeltaTecGuard), `--watchdog` the
/// TeltaTecWatchdog service, `--cleanup` undoes the OS protections. Outside the Windows service
/// manager each runs as a console program.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == Updater.HelperArg)
        {
            StartLog($"update-{DateTime.Now:yyyyMMdd-HHmmss}.log", rolling: false);
            return Finish(Updater.RunHelper(args[1], args[2]));
        }
        if (args.Contains("--cleanup"))
        {
            StartLog("cleanup-.log");
            OsProtections.Cleanup();
            return Finish(0);
        }
        bool watchdog = args.Contains("--watchdog");
        StartLog(watchdog ? "watchdog-.log" : "guard-.log");
        Func<CancellationToken, Task> body = watchdog ? GuardHost.WatchdogAsync : GuardHost.RunAsync;
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new HostService(watchdog ? "TeltaTecWatchdog" : Paths.ServiceName, body));
            return Finish(0);
        }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        try { body(cts.Token).GetAwaiter().GetResult(); }
        catch (Exception ex) { Log.Fatal(ex, "The guard stopped"); return Finish(1); }
        return Finish(0);
    }

    private static void StartLog(string file, bool rolling = true)
    {
        var config = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Console();
        try
        {
            Directory.CreateDirectory(Paths.LogDir);
            config = config.WriteTo.File(Path.Combine(Paths.LogDir, file),
                rollingInterval: rolling ? RollingInterval.Day : RollingInterval.Infinite, retainedFileCountLimit: 14);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            Console.Error.WriteLine("No log file in " + Paths.LogDir + ": " + ex.Message);
        }
        Log.Logger = config.CreateLogger();
    }

    private static int Finish(int code)
    {
        Log.CloseAndFlush();
        return code;
    }

    /// <summary>Runs a body as a Windows service until the service manager stops it.</summary>
    private sealed class HostService : ServiceBase
    {
        private readonly Func<CancellationToken, Task> _body;
        private readonly CancellationTokenSource _cts = new();
        private Task? _run;

        public HostService(string name, Func<CancellationToken, Task> body) { ServiceName = name; _body = body; }

        protected override void OnStart(string[] args) =>
            _run = Task.Run(async () =>
            {
                try { await _body(_cts.Token); }
                catch (Exception ex) { Log.Fatal(ex, "{Service} stopped", ServiceName); Stop(); }
            });

        protected override void OnStop()
        {
            _cts.Cancel();
            _run?.Wait(TimeSpan.FromSeconds(20));
        }
    }
}

/// <summary>The guard as it runs: GuardCore, the pipe, the sync and the protection rounds.</summary>
public static class GuardHost
{
    public static readonly TimeSpan SyncEvery = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ProtectEvery = TimeSpan.FromSeconds(5);

    public static async Task RunAsync(CancellationToken ct)
    {
        var core = new GuardCore();
        var protections = new OsProtections(core);
        Log.Information("TeltaTec Guard started; pipe {Pipe}, server {Server}", Paths.PipeName, core.Config.LustApiBase);
        await Task.WhenAll(
            new PipeServer(core, protections).RunAsync(ct),
            Every(SyncEvery, async () =>
            {
                var r = await core.SyncAsync();
                if (r.Error != null) Log.Warning("Sync: {Error}", r.Error);
            }, ct),
            Every(ProtectEvery, () => { protections.Apply(); return Task.CompletedTask; }, ct));
    }

    /// <summary>Starts TeltaTecGuard again whenever it is stopped.</summary>
    public static async Task WatchdogAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            Log.Information("The watchdog is Windows only; nothing to watch here");
            return;
        }
        await Every(TimeSpan.FromSeconds(5), () =>
        {
            using var sc = new ServiceController(Paths.ServiceName);
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                Log.Warning("{Service} was stopped; starting it again", Paths.ServiceName);
                sc.Start();
            }
            return Task.CompletedTask;
        }, ct);
    }

    /// <summary>Runs a round now and then every interval; a failing round is logged and the next
    /// one runs.</summary>
    private static async Task Every(TimeSpan interval, Func<Task> round, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await round(); }
            catch (Exception ex) { Log.Warning(ex, "Round failed"); }
            try { await Task.Delay(interval, ct); }
            catch (OperationCanceledException) { }
        }
    }
}
