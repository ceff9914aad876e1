namespace Blocker.Agent;

/// <summary>The agent's log: %LOCALAPPDATA%\TeltaTecBlocker\agent.log, one dated line per
/// entry. Writing never throws.</summary>
internal static class AgentLog
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaTecBlocker", "agent.log");

    public static void Write(string text)
    {
        // The guards write from their own threads; the lock keeps lines whole.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Past 1 MB the log starts over; the one before is kept as agent.log.old.
                var f = new FileInfo(FilePath);
                if (f.Exists && f.Length > 1 << 20) File.Move(FilePath, FilePath + ".old", true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
            catch { }
        }
    }
}

/// <summary>Detail lines for finding faults. They go to the agent's log only when the agent was
/// started with --trace.</summary>
internal static class Trace
{
    public static readonly bool On = Environment.GetCommandLineArgs().Contains("--trace", StringComparer.OrdinalIgnoreCase);

    public static void Log(string text)
    {
        if (On) AgentLog.Write(text);
    }
}
