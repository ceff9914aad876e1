using System.Diagnostics;
using System.Text.Json;
using Blocker.Core;

namespace Blocker.Agent;

/// <summary>
/// Keeps a copy of the protection settings and the word list, refreshed
/// from the service every few seconds. It degrades: when the service does
/// not answer, the protection keeps what it had and Windows is asked now
/// and then to start the service again.
/// </summary>
internal sealed class AgentState
{
    private volatile KeywordMatcher? _matcher;
    private int _silent;

    /// <summary>Whether a protection is switched on. One the service has not
    /// named is on.</summary>
    public bool Enabled(string s) => _toggles.GetValueOrDefault(s, true);

    public KeywordMatcher? Matcher => _matcher;

    private volatile Dictionary<string, bool> _toggles = new();
    private string _kwSig = "";

    public AgentState()
    {
        // The shipped starting words, so the agent works before the service first answers.
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "keywords.default.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var words = doc.RootElement.GetProperty("keywords").EnumerateArray()
                .Select(x => x.GetString() ?? "")
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            if (words.Count > 0)
                _matcher = new KeywordMatcher(KeywordMatcher.WithoutEverydayWords(words).Concat(KeywordMatcher.ExtraKeywords));
        }
        catch { }
    }

    public async Task SyncLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var answer = await Ask(new PipeRequest { Cmd = PipeCommands.State });
            Trace.Log("sync: " + (answer is null ? "no answer" : answer.State is null ? "answer without state" : $"{answer.State.Keywords.Count} words"));
            if (answer?.State is GuardState st)
            {
                // The dictionary is swapped whole, so readers on other threads see the old or the
                // new one, never a half-filled one.
                _toggles = st.Toggles;
                var h = new HashCode();
                foreach (var k in st.Keywords) h.Add(k);
                // Count plus a hash of the words in order; an equal signature means the matcher is
                // not rebuilt. A collision would keep the old list until the next change.
                string sig = st.Keywords.Count + ":" + h.ToHashCode();
                if (sig != _kwSig)
                {
                    _matcher = new KeywordMatcher(st.Keywords.Concat(KeywordMatcher.ExtraKeywords));
                    _kwSig = sig;
                }
            }
            if (answer is null)
            {
                // On the first silent round and every third one after it.
                if (++_silent % 3 == 1) TryStartService();
            }
            else
            {
                _silent = 0;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(answer is null ? 4 : 3), ct); }
            catch (OperationCanceledException) { }
        }
    }

    private static void TryStartService()
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", "start " + Paths.ServiceName) { CreateNoWindow = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            p?.WaitForExit(5000);
            Trace.Log("sync: asked Windows to start the service");
        }
        catch { }
    }

    /// <summary>Sends one request to the service and reads its one-line answer.
    /// Null when the service could not be reached.</summary>
    public static async Task<PipeResponse?> Ask(PipeRequest r)
    {
        try
        {
            return await PipeClient.AskAsync(r);
        }
        catch (Exception e)
        {
            Trace.Log($"pipe: {r.Cmd} failed ({e.GetType().Name})");
            return null;
        }
    }

    /// <summary>Tells the service a picture was covered. Nothing waits for the answer.</summary>
    public static void ReportBlocked() => _ = Ask(new PipeRequest { Cmd = PipeCommands.ReportMatch });
}
