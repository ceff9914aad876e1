using System.Net.Http.Json;
using System.Text.Json;
using Blocker.Core;
using Blocker.Guard;
using LustManager;

namespace Blocker.Tests;

/// <summary>The guard as the program runs it (GuardHost), asked through the pipe, against the
/// LustManager stand-in. It uses the machine's data folder, so it shares the DataDir collection.</summary>
[Collection("DataDir")]
public class GuardPipeTests
{
    [Fact]
    public async Task EveryCommand_AnswersForAFreeAccount()
    {
        await using var g = await GuardRun.StartAsync();
        Assert.True((await g.Ask(new() { Cmd = "login", Token = await g.Server.TokenAsync("free@example.com", "free-pass") })).Ok);
        var state = (await g.Ask(new() { Cmd = "state" })).State!;
        Assert.True(state.SignedIn);
        Assert.Equal("free@example.com", state.Email);
        Assert.False(state.Locked);

        // a free account turns a setting off at once
        Assert.True((await g.Ask(new() { Cmd = "set", Setting = "hosts", On = false })).Ok);
        Assert.False((await g.Ask(new() { Cmd = "state" })).State!.Toggles["hosts"]);

        Assert.True((await g.Ask(new() { Cmd = "addkw", Text = "mywatchword" })).Ok);
        Assert.Contains("mywatchword", (await g.Ask(new() { Cmd = "state" })).State!.UserKeywords);
        Assert.Equal("That keyword is already in the list.", (await g.Ask(new() { Cmd = "addkw", Text = "My-Watchword" })).Error);
        Assert.Contains("built-in", (await g.Ask(new() { Cmd = "delkw", Text = KeywordMatcher.Hash("porn") })).Error);
        Assert.True((await g.Ask(new() { Cmd = "delkw", Text = KeywordMatcher.Hash("mywatchword") })).Ok);
        Assert.Empty((await g.Ask(new() { Cmd = "state" })).State!.UserKeywords);

        Assert.True((await g.Ask(new() { Cmd = "match" })).Ok);
        Assert.Equal(1, (await g.Ask(new() { Cmd = "state" })).State!.BlockedToday);
        Assert.Empty((await g.Ask(new() { Cmd = "requests" })).Requests!);
        Assert.True((await g.Ask(new() { Cmd = "sync" })).Ok);
        Assert.True((await g.Ask(new() { Cmd = "apply" })).Ok);
        Assert.Contains((await g.Ask(new() { Cmd = "log" })).Log!, l => l.Contains("Signed in as free@example.com"));
        Assert.Equal("None", (await g.Ask(new() { Cmd = "partner", Text = "get" })).Partner!.Status);
        Assert.False((await g.Ask(new() { Cmd = "partner", Text = "add" })).Ok);
        var ping = await g.Ask(new() { Cmd = "ping" });
        Assert.True(ping.Ok, ping.Message);
        Assert.Contains("API 1.0.0-standin", ping.Message);
        Assert.Equal("UPDATE_NOT_SUPPORTED", (await g.Ask(new() { Cmd = "update", Text = "/nowhere.zip", Token = "x" })).Error);
        Assert.Equal("Unknown command", (await g.Ask(new() { Cmd = "format-disk" })).Error);
        Assert.Equal("Unknown setting.", (await g.Ask(new() { Cmd = "request", Setting = "nonsense" })).Error);

        Assert.True((await g.Ask(new() { Cmd = "logout" })).Ok);
        Assert.False((await g.Ask(new() { Cmd = "state" })).State!.SignedIn);
    }

    [Fact]
    public async Task Premium_TurningOffWaitsForThePartner_AndTheLockHolds()
    {
        await using var g = await GuardRun.StartAsync();
        Assert.True((await g.Ask(new() { Cmd = "login", Token = await g.Server.TokenAsync("user@example.com", "user-pass") })).Ok);
        Assert.True((await g.Ask(new() { Cmd = "sync" })).Ok);

        var off = await g.Ask(new() { Cmd = "set", Setting = "yt_shorts", On = false });
        Assert.True(off.NeedsApproval);
        Assert.True((await g.Ask(new() { Cmd = "request", Setting = "yt_shorts" })).Ok);
        Assert.Equal("Pending", Assert.Single((await g.Ask(new() { Cmd = "requests" })).Requests!).Status);

        // the partner approves on the website (the stand-in's own endpoint)
        using var http = new HttpClient();
        var pending = await http.GetFromJsonAsync<JsonElement>($"{g.Server.BaseUrl}/api/standin/requests?email=user@example.com");
        var id = pending.GetProperty("result").EnumerateArray().Single().GetProperty("id").GetInt32();
        (await http.PostAsync($"{g.Server.BaseUrl}/api/standin/requests/{id}/approve", null)).EnsureSuccessStatusCode();

        Assert.True((await g.Ask(new() { Cmd = "sync" })).Ok);
        Assert.Equal("Approved", Assert.Single((await g.Ask(new() { Cmd = "requests" })).Requests!).Status);
        var toggles = (await g.Ask(new() { Cmd = "state" })).State!.Toggles;
        Assert.All(ServerGroups.ShortFormSettings, s => Assert.False(toggles[s]));
        Assert.True(toggles.GetValueOrDefault("dns", true));

        // uninstall protection (the server's flag) holds sign-out and the account lock
        Assert.Contains("Uninstall protection is ON", (await g.Ask(new() { Cmd = "logout" })).Error);
        var other = await g.Ask(new() { Cmd = "login", Token = await g.Server.TokenAsync("new@example.com", "new-pass") });
        Assert.Contains("locked to another account", other.Error);
        Assert.Equal("user@example.com", (await g.Ask(new() { Cmd = "state" })).State!.Email);
    }

    [Fact]
    public void HostsFile_WritesRemovesAndRepairsItsBlock()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "127.0.0.1 localhost\n");
            string[] domains = ["bad.example", "", "www.bad.example"];
            Assert.True(OsProtections.ApplyHosts(path, true, domains));
            Assert.Equal(["127.0.0.1 localhost", OsProtections.HostsBegin, "0.0.0.0 bad.example", "0.0.0.0 www.bad.example", OsProtections.HostsEnd],
                File.ReadAllLines(path));
            Assert.False(OsProtections.ApplyHosts(path, true, domains));

            // a line taken out behind the guard's back is put back
            File.WriteAllText(path, File.ReadAllText(path).Replace("0.0.0.0 bad.example\r\n", ""));
            Assert.True(OsProtections.ApplyHosts(path, true, domains));
            Assert.Contains("0.0.0.0 bad.example", File.ReadAllLines(path));

            Assert.True(OsProtections.ApplyHosts(path, false, domains));
            Assert.Equal(["127.0.0.1 localhost"], File.ReadAllLines(path));
            Assert.False(OsProtections.ApplyHosts(path, false, domains));
        }
        finally { File.Delete(path); }
    }

    /// <summary>A fresh stand-in and a fresh guard on it; the machine's guard files are put back after.</summary>
    private sealed class GuardRun : IAsyncDisposable
    {
        private static readonly string[] Files = [Paths.Config, Paths.Settings, Paths.Token];
        private readonly Dictionary<string, byte[]?> _saved = Files.ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllBytes(f) : null);
        private readonly CancellationTokenSource _cts = new();
        private Task _run = Task.CompletedTask;
        public RunningStandIn Server { get; private set; } = null!;

        public static async Task<GuardRun> StartAsync()
        {
            var g = new GuardRun { Server = await LustManagerStandIn.StartAsync() };
            Directory.CreateDirectory(Paths.DataDir);   // a machine where the guard has never run
            foreach (var f in Files) File.Delete(f);
            new AppConfig { LustApiBase = g.Server.BaseUrl }.Save();
            g._run = GuardHost.RunAsync(g._cts.Token);
            for (int i = 0; i < 50; i++)
            {
                try { if (await PipeClient.AskAsync(new PipeRequest { Cmd = "state" }) != null) return g; }
                catch (Exception) { await Task.Delay(200); }
            }
            throw new TimeoutException("The guard's pipe did not open");
        }

        public async Task<PipeResponse> Ask(PipeRequest r) => (await PipeClient.AskAsync(r))!;

        public async ValueTask DisposeAsync()
        {
            _cts.Cancel();
            await _run;
            await Server.DisposeAsync();
            foreach (var (f, data) in _saved)
                if (data == null) File.Delete(f); else File.WriteAllBytes(f, data);
        }
    }
}
