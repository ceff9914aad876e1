using System.Diagnostics;
using Blocker.Core;
using Serilog;

namespace Blocker.Guard;

/// <summary>
/// Tamper locks on the services and folders. Windows only; elsewhere each call logs that it was
/// skipped.
/// </summary>
public static class SystemOps
{
    // Services: while protected, administrators may query and start but not stop, change or
    // delete them; the default lets them do everything. Signed-in users (IU) may query and start
    // them either way, so the agent can start a stopped guard.
    private const string ServiceDefault =
        "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";
    private const string ServiceLocked =
        "D:(A;;CCLCSWRPWPDTLOCRRCWD;;;SY)(A;;CCLCSWRPLOCRRC;;;BA)(A;;CCLCSWRPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";

    public static void SetServiceProtection(bool on)
    {
        if (!OperatingSystem.IsWindows())
        {
            Log.Information("Service protection {State} skipped: Windows only", on ? "on" : "off");
            return;
        }
        foreach (var name in new[] { Paths.ServiceName, "TeltaTecWatchdog" })
            Run("sc.exe", $"sdset {name} {(on ? ServiceLocked : ServiceDefault)}");
    }

    /// <summary>While on, only SYSTEM may write or delete in the folder; administrators (and, with
    /// allowSystemUsers, users) keep read and run. Off resets the folder to its inherited rights.</summary>
    public static void ProtectFolder(string dir, bool protect, bool allowSystemUsers)
    {
        if (!OperatingSystem.IsWindows())
        {
            Log.Information("Folder lock {State} on {Dir} skipped: Windows only", protect ? "on" : "off", dir);
            return;
        }
        dir = dir.TrimEnd('\\');
        if (!protect) { Run("icacls", $"\"{dir}\" /reset /T /C /Q"); return; }
        Run("icacls", $"\"{dir}\" /setowner *S-1-5-18 /T /C /Q");
        Run("icacls", $"\"{dir}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F /grant:r *S-1-5-32-544:(OI)(CI)RX"
            + (allowSystemUsers ? " /grant:r *S-1-5-32-545:(OI)(CI)RX" : "") + " /T /C /Q");
    }

    internal static (int Code, string Output) Run(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args)
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(60000);
        if (p.ExitCode != 0) Log.Warning("{File} {Args} failed ({Code}): {Output}", file, args, p.ExitCode, output.Trim());
        return (p.ExitCode, output);
    }
}
