using System.Diagnostics;
using System.ServiceProcess;
using Blocker.Core;
using Serilog;

namespace Blocker.Guard;

/// <summary>
/// The pipe's `update`: checks a signed package, then installs it from a helper process that
/// runs outside the install folder (`--apply-update ZIP DIR`).
/// </summary>
public static class Updater
{
    public const string HelperArg = "--apply-update";

    public static PipeResponse Handle(string? zipPath, string? signature)
    {
        var key = UpdatePackage.BuiltInPublicKey();
        if (key == null) return Fail("UPDATE_NOT_SUPPORTED");
        if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return Fail("The update package was not found.");
        // The package is copied first, so what is checked is what gets installed.
        var work = Path.Combine(Path.GetTempPath(), "TeltaTecUpdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var zip = Path.Combine(work, "payload.zip");
        File.Copy(zipPath, zip);
        Version? version;
        using (var fs = File.OpenRead(zip))
        {
            if (fs.Length > UpdatePackage.MaxBytes || !UpdatePackage.Verify(fs, signature ?? "", key))
                return Fail("The update's signature is not valid.");
            fs.Position = 0;
            version = UpdatePackage.ReadVersion(fs);
        }
        if (version == null) return Fail("The update has no valid version.txt.");
        Log.Information("Update {Version} accepted; installing", version);
        // The answer goes out first; the helper stops this service.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);
            try { StartHelper(work, zip); }
            catch (Exception ex) { Log.Error(ex, "The update helper could not be started"); }
        });
        return new PipeResponse { Ok = true, Message = version.ToString() };
    }

    /// <summary>Copies the guard's own files beside the package and starts them from there.</summary>
    private static void StartHelper(string work, string zip)
    {
        var bin = Path.Combine(work, "bin");
        Directory.CreateDirectory(bin);
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(f, Path.Combine(bin, Path.GetFileName(f)), true);
        var exe = Path.Combine(bin, Path.GetFileName(Environment.ProcessPath!));
        Process.Start(new ProcessStartInfo(exe) { ArgumentList = { HelperArg, zip, AppContext.BaseDirectory }, UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>The helper: stop both services and the programs, extract, start the services.</summary>
    public static int RunHelper(string zip, string installDir)
    {
        int code = 0;
        try
        {
            foreach (var name in new[] { "TeltaTecWatchdog", Paths.ServiceName }) Service(name, start: false);
            foreach (var p in Process.GetProcessesByName("TeltaTec").Concat(Process.GetProcessesByName("TeltaTec.Agent"))
                         .Concat(Process.GetProcessesByName("TeltaTec.Guard")).Where(p => p.Id != Environment.ProcessId))
            { try { p.Kill(true); p.WaitForExit(10000); } catch (Exception ex) { Log.Warning(ex, "Could not end {Name}", p.ProcessName); } }
            using (var fs = File.OpenRead(zip)) UpdatePackage.Extract(fs, installDir);
            Log.Information("Update extracted into {Dir}", installDir);
        }
        catch (Exception ex) { Log.Error(ex, "Update failed"); code = 1; }
        foreach (var name in new[] { Paths.ServiceName, "TeltaTecWatchdog" }) Service(name, start: true);
        return code;
    }

    private static void Service(string name, bool start)
    {
        if (!OperatingSystem.IsWindows()) { Log.Information("{Action} service {Name} skipped: Windows only", start ? "Start" : "Stop", name); return; }
        try
        {
            using var sc = new ServiceController(name);
            if (start && sc.Status == ServiceControllerStatus.Stopped) sc.Start();
            else if (!start && sc.Status != ServiceControllerStatus.Stopped) sc.Stop();
            sc.WaitForStatus(start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            Log.Information("Service {Name} {State}", name, start ? "started" : "stopped");
        }
        catch (Exception ex) { Log.Warning(ex, "Service {Name} could not be {State}", name, start ? "started" : "stopped"); }
    }

    private static PipeResponse Fail(string m) => new() { Ok = false, Error = m };
}
