using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Blocker.Core;
using Microsoft.Win32;

const string InstallDir = @"C:\Program Files\TeltaTecBlocker";

int Install()
{
    Console.WriteLine("\n  TeltaTec Blocker — Setup\n  ------------------------------");
    var asm = Assembly.GetExecutingAssembly();
    using var payload = asm.GetManifestResourceStream("payload.zip");
    if (payload == null) { Fail("This installer has no payload. Build it with build.ps1."); return 1; }

    // 1. If an existing install may not be replaced, update it in place instead
    if (!MayReplace(out var refusal))
        return RemoteUpdate(asm, payload, refusal);

    // 2. Stop and kill
    Step("Stopping old version (if any)");
    // The watchdog is stopped first so it cannot restart the guard. The 2.5 s pause lets both stop
    // before any remaining processes are killed.
    foreach (var s in new[] { "TeltaTecWatchdog", Paths.ServiceName }) Shell("sc.exe", $"stop {s}");
    Thread.Sleep(2500);
    foreach (var p in Process.GetProcessesByName("TeltaTec")
        .Concat(Process.GetProcessesByName("TeltaTec.Agent"))
        .Concat(Process.GetProcessesByName("TeltaTec.Guard")))
    { try { p.Kill(true); } catch { } }

    // 3. Take ownership of leftovers of previous installs
    if (Directory.Exists(InstallDir))
    {
        // Reset ownership and ACLs left by a previous install so the extraction below can
        // overwrite those files.
        Shell("takeown", $"/f \"{InstallDir}\" /r /d y");
        Shell("icacls", $"\"{InstallDir}\" /reset /T /C /Q");
    }

    // 4. Extract files (with zip-slip protection)
    Step("Copying files");
    Directory.CreateDirectory(InstallDir);
    using (var zip = new ZipArchive(payload))
        foreach (var entry in zip.Entries)
        {
            var dest = Path.GetFullPath(Path.Combine(InstallDir, entry.FullName));
            // Appending the separator makes a sibling such as "TeltaTecBlockerX" fail the prefix
            // test. It also rejects the install folder itself.
            if (!dest.StartsWith(InstallDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Bad archive entry");
            if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(dest);
            else { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); entry.ExtractToFile(dest, true); }
        }
    // Keeps a copy of this installer in the install folder. Uninstall relies on that and removes
    // the folder with a delayed cmd.
    File.Copy(Environment.ProcessPath!, Path.Combine(InstallDir, "DranoDex.exe"), true);
    // Runs after extraction, so it only sees the new file set.
    UpdatePackage.RemoveObsolete(InstallDir);

    // 5. Config
    Step("Writing configuration");
    Directory.CreateDirectory(Paths.DataDir);
    Shell("takeown", $"/f \"{Paths.DataDir}\" /r /d y");
    Shell("icacls", $"\"{Paths.DataDir}\" /reset /T /C /Q");
    var cfg = new AppConfig();
    using (var cfgStream = asm.GetManifestResourceStream("setup.config.json"))
        if (cfgStream != null) cfg = JsonSerializer.Deserialize<AppConfig>(cfgStream, Signing.Json) ?? cfg;
    cfg.Save();

    // 6. Services
    Step("Installing protection services");
    var guardExe = Path.Combine(InstallDir, "TeltaTec.Guard.exe");
    foreach (var (name, arg, disp) in new[]
    {
        (Paths.ServiceName, "", "TeltaTec Guard"),
        ("TeltaTecWatchdog", " --watchdog", "TeltaTec Watchdog"),
    })
    {
        // Delete first so re-running setup recreates the service with the current binPath. Errors
        // from these two calls are ignored.
        Shell("sc.exe", $"stop {name}"); Shell("sc.exe", $"delete {name}");
        // sc.exe needs a space after "binPath=". The exe path is quoted inside the value so spaces
        // in Program Files survive, and the argument stays outside those quotes.
        var (c, o) = Shell("sc.exe", $"create {name} binPath= \"\\\"{guardExe}\\\"{arg}\" start= auto DisplayName= \"{disp}\"");
        if (c != 0) { Fail("Could not create service: " + o.Trim()); return 1; }
        Shell("sc.exe", $"description {name} \"Keeps TeltaTec Blocker protection running.\"");
        // Restart after 1 s on each of the first three failures. reset= 0 means the failure count
        // is never reset.
        Shell("sc.exe", $"failure {name} reset= 0 actions= restart/1000/restart/1000/restart/1000");
        // Registering under SafeBoot Minimal and Network lets the services also start in Safe
        // Mode.
        foreach (var safe in new[] { "Minimal", "Network" })
            using (var k = Registry.LocalMachine.CreateSubKey($@"SYSTEM\CurrentControlSet\Control\SafeBoot\{safe}\{name}"))
                k.SetValue("", "Service");
    }

    // 7. Shortcuts (Start menu + desktop) + startup + Programs & Features entry
    Step("Adding shortcuts and startup entry");
    var exe = Path.Combine(InstallDir, "TeltaTec.exe");
    var cmd = "$s = New-Object -ComObject WScript.Shell\n"
        + "$targets = @((Join-Path ([Environment]::GetFolderPath('CommonPrograms')) 'TeltaTec Blocker.lnk'), "
        + "(Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) 'TeltaTec Blocker.lnk'))\n"
        + $"foreach ($p in $targets) {{ $l = $s.CreateShortcut($p); $l.TargetPath = '{exe}'; "
        + $"$l.WorkingDirectory = '{InstallDir}'; $l.IconLocation = '{exe},0'; $l.Description = 'TeltaTec Blocker'; $l.Save() }}";
    // EncodedCommand takes Base64 of UTF-16LE text, which avoids quoting the script on the command
    // line.
    var (_, shortcutOut) = Shell("powershell.exe",
        "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(cmd)));
    // Only the desktop link is checked. If it is missing, PowerShell's output is shown as the
    // reason.
    if (!File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "TeltaTec Blocker.lnk")))
        Console.WriteLine("  (the desktop shortcut could not be created: " + shortcutOut.Trim() + ")");
    using (var run = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
    {
        run.SetValue("TeltaTecBlocker", $"\"{exe}\" --tray");                  // Blocker tray
        run.SetValue("TeltaTecAgent", $"\"{Path.Combine(InstallDir, "TeltaTec.Agent.exe")}\"");
    }
    using (var uninstall = Registry.LocalMachine.CreateSubKey(
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TeltaTecBlocker"))
    {
        uninstall.SetValue("DisplayName", "TeltaTec Blocker");
        uninstall.SetValue("Publisher", "TeltaTec");
        uninstall.SetValue("DisplayVersion", "1.0.0");
        uninstall.SetValue("InstallLocation", InstallDir);
        uninstall.SetValue("DisplayIcon", exe);
        // These hide the Remove and Change buttons in Programs & Features.
        uninstall.SetValue("NoRemove", 1, RegistryValueKind.DWord);
        uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
    }

    // 8. Start
    Step("Starting protection");
    Shell("sc.exe", "start " + Paths.ServiceName);
    Shell("sc.exe", "start TeltaTecWatchdog");
    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });

    Console.ForegroundColor = ConsoleColor.Green;
    Console.WriteLine("\n  ✓ Installed. The TeltaTec Blocker window is opening: sign in to start protection.");
    Console.ResetColor();
    return 0;
}

int Uninstall()
{
    Console.WriteLine("\n  TeltaTec Blocker — Uninstall\n  ------------------------------");
    // Exit code 2 marks a refusal, as opposed to 1 for a failure.
    if (!MayReplace(out var refusal)) { Fail(refusal); return 2; }

    Step("Stopping protection");
    var guardExe = Path.Combine(InstallDir, "TeltaTec.Guard.exe");
    foreach (var s in new[] { "TeltaTecWatchdog", Paths.ServiceName }) Shell("sc.exe", $"stop {s}");
    Thread.Sleep(2500);
    foreach (var p in Process.GetProcessesByName("TeltaTec")
        .Concat(Process.GetProcessesByName("TeltaTec.Agent"))
        .Concat(Process.GetProcessesByName("TeltaTec.Guard")))
    { try { p.Kill(true); } catch { } }

    Step("Restoring DNS, hosts file, firewall and browser settings");
    // Must run before the files are deleted, since the cleanup lives in the Guard exe.
    if (File.Exists(guardExe)) Shell(guardExe, "--cleanup");

    Step("Removing services and entries");
    foreach (var s in new[] { "TeltaTecWatchdog", Paths.ServiceName })
    {
        Shell("sc.exe", $"delete {s}");
        foreach (var safe in new[] { "Minimal", "Network" })
            try { Registry.LocalMachine.DeleteSubKeyTree($@"SYSTEM\CurrentControlSet\Control\SafeBoot\{safe}\{s}", false); } catch { }
    }
    try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TeltaTecBlocker", false); } catch { }
    using (var run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
    { run?.DeleteValue("TeltaTecBlocker", false); run?.DeleteValue("TeltaTecAgent", false); }

    foreach (var sc in new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "TeltaTec Blocker.lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "TeltaTec Blocker.lnk"),
    })
    { try { File.Delete(sc); } catch { } }

    Step("Deleting files");
    foreach (var d in new[] { Paths.DataDir, InstallDir })
        if (Directory.Exists(d))
        {
            Shell("takeown", $"/f \"{d}\" /r /d y");
            Shell("icacls", $"\"{d}\" /reset /T /C /Q");
        }
    // InstallDir is left out here because this running exe sits inside it.
    try { Directory.Delete(Paths.DataDir, true); } catch { }
    // the installer .exe is in InstallDir: cmd deletes both afterwards
    Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"{InstallDir}\"")
        { CreateNoWindow = true, UseShellExecute = false });

    Console.ForegroundColor = ConsoleColor.Green;
    Console.WriteLine("\n  ✓ Uninstalled. Take care of yourself.");
    Console.ResetColor();
    return 0;
}

static void Step(string s) => Console.WriteLine("  • " + s);

static void Fail(string s)
{
    Console.ForegroundColor = ConsoleColor.Red;
    Console.WriteLine("\n  ✗ " + s);
    Console.ResetColor();
}

(int Code, string Output) Shell(string file, string args)
{
    var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
    using var p = Process.Start(psi)!;
    // stdout is read to the end before stderr, and both are returned together as one string.
    var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
    p.WaitForExit(60000);
    return (p.ExitCode, output);
}

PipeResponse? Pipe(PipeRequest r)
{
    try
    {
        using var pipe = new NamedPipeClientStream(".", Paths.PipeName, PipeDirection.InOut);
        pipe.Connect(3000);
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r, Signing.Json) + "\n");
        pipe.Write(data); pipe.Flush();
        var buf = new byte[256 * 1024]; var total = 0;
        // Reads until a reply ends in a newline, the server closes the pipe, or 256 KB fill the
        // buffer.
        while (total < buf.Length) { var n = pipe.Read(buf, total, buf.Length - total); if (n == 0) break; total += n; if (buf[total - 1] == '\n') break; }
        return JsonSerializer.Deserialize<PipeResponse>(Encoding.UTF8.GetString(buf, 0, total), Signing.Json);
    }
    catch { return null; }
}

bool GuardExists() => Shell("sc.exe", "query " + Paths.ServiceName).Code == 0;

// True when this installer may remove/replace the app right now.
bool MayReplace(out string reason)
{
    reason = "";
    // Without the Guard service there is nothing to protect, so replacing or removing is allowed.
    if (!GuardExists()) return true;                          // nothing installed
    var r = Pipe(new PipeRequest { Cmd = PipeCommands.State });
    // One retry: start the service and give it 4 s to open its pipe before asking again.
    if (r?.State == null) { Shell("sc.exe", "start " + Paths.ServiceName); Thread.Sleep(4000); r = Pipe(new PipeRequest { Cmd = PipeCommands.State }); }
    if (r?.State == null)
    {
        // Unreachable service: unknown. If there are traces of an install, treat it as protected.
        if (File.Exists(Paths.Token))
        {
            reason = "The protection service isn't answering, so your settings can't be checked. "
                   + "Restart your PC and try again. If it still fails, the owner recovery tool is tools\\force-remove.ps1.";
            return false;
        }
        return true;
    }
    if (r.State.UninstallProtected)
        reason = "Uninstall protection is ON, so this can't be removed or changed. Open the TeltaTec Blocker app, "
               + "go to Protection and turn Uninstall protection off. With Premium you send a request to your accountability "
               + "partner, and when they approve it you can run this again.";
    return !r.State.UninstallProtected;
}

// Uninstall protection is ON: update the app without ever removing it. The protection
// service receives the payload with its signature and installs it.
int RemoteUpdate(Assembly asm, Stream payload, string refusal)
{
    var r = Pipe(new PipeRequest { Cmd = PipeCommands.State });
    // Re-query instead of trusting the earlier MayReplace check, so an update is only sent when the
    // service itself reports protection ON. A missing or OFF answer fails with the refusal text.
    if (r?.State == null || !r.State.UninstallProtected) { Fail(refusal); return 2; } // never guess
    string? sig = null;
    using (var sigStream = asm.GetManifestResourceStream("payload.sig"))
        if (sigStream != null) using (var reader = new StreamReader(sigStream)) sig = reader.ReadToEnd().Trim();
    // The service verifies the payload against this signature, so without one there is nothing it
    // would accept.
    if (string.IsNullOrEmpty(sig)) { Fail(refusal); return 2; }

    Console.WriteLine("  Uninstall protection is ON, so this will UPDATE the app. Protection stays on the whole time.\n");
    Step("Preparing the update");
    // A unique temp folder per run. The finally block deletes it only after polling ends, so the
    // service can still read the zip while installing.
    var tmp = Path.Combine(Path.GetTempPath(), "TeltaTecUpdate-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(tmp); var zipPath = Path.Combine(tmp, "payload.zip");
    try
    {
        using (var fs = File.Create(zipPath)) payload.CopyTo(fs);
        // Read from the copy on disk because the resource stream was already consumed by the copy.
        Version? hintVersion; using (var fs = File.OpenRead(zipPath)) hintVersion = UpdatePackage.ReadVersion(fs);

        Step("Asking the protection service to check and install it");
        var resp = Pipe(new PipeRequest { Cmd = PipeCommands.Update, Text = zipPath, Token = sig });
        if (resp == null) { Fail("The protection service did not answer. Restart your PC and run this again."); return 1; }
        if (!resp.Ok)
        {
            // These errors come from a service that predates remote updates. The only route then
            // is turning protection off.
            if (resp.Error is "Unknown command" or "UPDATE_NOT_SUPPORTED")
                Fail("The installed version is too old to update itself while Uninstall protection is ON. This one time: " + refusal);
            else Fail(resp.Error ?? "The update was refused.");
            return 2;
        }
        Step("Installing version " + resp.Message + " (about a minute; the app closes and protection restarts by itself)");
        // Polls every 2.5 s for up to 4 minutes, about 96 tries. Null replies are expected while
        // the service restarts.
        var deadline = DateTime.UtcNow.AddMinutes(4); var sawAway = false;
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(2500);
            var s = Pipe(new PipeRequest { Cmd = PipeCommands.State })?.State;
            if (s == null) { sawAway = true; continue; }                 // service restarting
            // Success needs the service to report the payload's own version, plus proof that it
            // actually reinstalled: either it dropped off the pipe at least once, or its version
            // differs from before. If the payload version could not be read, this never matches
            // and the loop runs to the timeout.
            if (hintVersion != null && s.Version == hintVersion.ToString() && (sawAway || r.State.Version != s.Version))
            { Done(s.Version); return 0; }
        }
        Fail("The update did not finish in time. Protection is still running. Details: C:\\ProgramData\\TeltaTecBlocker\\logs (update-*.log).");
        return 1;
    }
    finally { try { Directory.Delete(tmp, true); } catch { } }

    void Done(string version)
    {
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("\n  ✓ Updated to version " + version + ". Uninstall protection is still ON. Open TeltaTec Blocker from the desktop shortcut.");
        Console.ResetColor();
        var exe = Path.Combine(InstallDir, "TeltaTec.exe");
        try { if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); } catch { }
    }
}

Console.OutputEncoding = Encoding.UTF8;
Console.Title = "TeltaTec Blocker Setup";
return Run(args);

int Run(string[] args)
{
    int code;
    // Any exception becomes exit code 1 after its message is printed.
    try { code = args.Contains("--uninstall") ? Uninstall() : Install(); }
    catch (Exception e) { Fail("Unexpected error: " + e.Message); code = 1; }
    // --quiet skips the keypress so scripted runs don't block.
    if (!args.Contains("--quiet"))
    {
        Console.WriteLine(); Console.Write("Press any key to close...");
        Console.ReadKey(true);
    }
    return code;
}
