using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Blocker.Core;
using LustManager;

namespace Blocker.Tests;

/// <summary>LustServer against the LustManager stand-in (stubs/LustManager), a fresh instance per test.</summary>
public sealed class LustServerTests : IAsyncLifetime
{
    private RunningStandIn standIn = null!;
    private readonly HttpClient http = new();
    private LustServer server = null!;

    public async Task InitializeAsync()
    {
        standIn = await LustManagerStandIn.StartAsync();
        server = new LustServer(http, standIn.BaseUrl);
    }

    public async Task DisposeAsync()
    {
        http.Dispose();
        await standIn.DisposeAsync();
    }

    private Task<string> Premium() => standIn.TokenAsync("user@example.com", "user-pass");
    private Task<string> NoRow() => standIn.TokenAsync("new@example.com", "new-pass");

    private async Task<JsonElement[]> PendingAsync(string email)
    {
        var root = await http.GetFromJsonAsync<JsonElement>($"{standIn.BaseUrl}/api/standin/requests?email={email}");
        return [.. root.GetProperty("result").EnumerateArray()];
    }

    private async Task DecideAsync(JsonElement request, string decision)
    {
        using var resp = await http.PostAsync($"{standIn.BaseUrl}/api/standin/requests/{request.GetProperty("id").GetInt32()}/{decision}", null);
        resp.EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task ReadAccount_PremiumWithRowAndPartner()
    {
        var snap = await server.ReadAccountAsync(await Premium());
        Assert.Equal("user@example.com", snap.Email);
        Assert.Equal("Una", snap.Name);
        Assert.Equal(2, snap.PackageId);
        Assert.True(snap.IsPremium);
        Assert.Equal("partner@example.com", snap.PartnerEmail);
        Assert.True(snap.HasBlockerRow);
        Assert.Equal(new ServerFlags(true, true, true), snap.Flags);
    }

    [Fact]
    public async Task ReadAccount_WithoutRow_HasNoFlags()
    {
        var snap = await server.ReadAccountAsync(await NoRow());
        Assert.True(snap.IsPremium);
        Assert.False(snap.HasBlockerRow);
        Assert.Null(snap.Flags);
        Assert.Null(snap.PartnerEmail);
    }

    [Fact]
    public async Task ReadAccount_FreeAccount_IsNotPremium()
    {
        var snap = await server.ReadAccountAsync(await standIn.TokenAsync("free@example.com", "free-pass"));
        Assert.False(snap.IsPremium);
        Assert.Null(snap.PackageId);
    }

    /// <summary>A server that answers each call with the body given for its path.</summary>
    private sealed class Answers(Func<string, string> body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body(r.RequestUri!.AbsolutePath)) });
    }

    [Fact]
    public async Task ReadAccount_StatusWithNullResult_HasNoFlags()
    {
        using var fake = new HttpClient(new Answers(path => path.EndsWith("GetCurrentLoginInformations")
            ? """{ "result": { "user": { "id": 7, "emailAddress": "new@example.com" } }, "success": true }"""
            : """{ "result": null, "success": true }"""));
        var snap = await new LustServer(fake, "http://localhost").ReadAccountAsync("token");
        Assert.Equal("new@example.com", snap.Email);
        Assert.False(snap.HasBlockerRow);
        Assert.Null(snap.Flags);
    }

    [Fact]
    public async Task GetFlags_WithoutRow_SaysNotFound()
    {
        // ReadAccountAsync turns exactly this error into HasBlockerRow = false.
        var ex = await Assert.ThrowsAsync<ApiException>(async () => await server.GetFlagsAsync(await NoRow()));
        Assert.Contains("not found", ex.Message, StringComparison.OrdinalIgnoreCase);
        Assert.NotEqual(401, ex.Status);
    }

    [Fact]
    public async Task ReadAccount_UnknownToken_Is401()
    {
        var forged = "eyJhbGciOiJub25lIn0.eyJleHAiOjQxMDI0NDQ4MDB9.AAAA";
        var ex = await Assert.ThrowsAsync<ApiException>(() => server.ReadAccountAsync(forged));
        Assert.Equal(401, ex.Status);
    }

    [Fact]
    public async Task AddPartner_CreatesRowWithAllFlagsOn()
    {
        var token = await NoRow();
        await server.AddPartnerAsync(token, "");
        var snap = await server.ReadAccountAsync(token);
        Assert.True(snap.HasBlockerRow);
        Assert.Equal(new ServerFlags(true, true, true), snap.Flags);
        Assert.Equal("default-partner@example.com", snap.PartnerEmail);
        // A second AddPartner is refused.
        await Assert.ThrowsAsync<ApiException>(() => server.AddPartnerAsync(token, "other@example.com"));
    }

    [Fact]
    public async Task Keywords_AddListDelete()
    {
        var token = await Premium();
        await server.AddKeywordAsync(token, "example-word");
        var kw = Assert.Single(await server.GetKeywordsAsync(token));
        Assert.Equal("example-word", kw.Keyword);
        await server.DeleteKeywordAsync(token, kw.Id);
        Assert.Empty(await server.GetKeywordsAsync(token));
        // Deleting it again: the server says not found.
        await Assert.ThrowsAsync<ApiException>(() => server.DeleteKeywordAsync(token, kw.Id));
    }

    [Fact]
    public async Task KeywordDeletionRequest_ApprovedByPartner_DeletesIt()
    {
        var token = await Premium();
        await server.AddKeywordAsync(token, "example-word");
        var kw = Assert.Single(await server.GetKeywordsAsync(token));
        await server.RequestKeywordDeletionAsync(token, kw.Id);
        var req = Assert.Single(await PendingAsync("user@example.com"));
        Assert.Equal(kw.Id, req.GetProperty("keywordId").GetInt32());
        await DecideAsync(req, "approve");
        Assert.Empty(await server.GetKeywordsAsync(token));
    }

    [Fact]
    public async Task SetGroup_OffWaitsForPartner_OnIsImmediate()
    {
        var token = await Premium();
        await server.SetGroupAsync(token, "uninstall", false);
        Assert.True((await server.GetFlagsAsync(token)).Uninstall);
        var req = Assert.Single(await PendingAsync("user@example.com"));
        Assert.Equal("uninstall", req.GetProperty("group").GetString());

        await DecideAsync(req, "approve");
        Assert.Equal(new ServerFlags(false, true, true), await server.GetFlagsAsync(token));

        await server.SetGroupAsync(token, "uninstall", true);
        Assert.True((await server.GetFlagsAsync(token)).Uninstall);
    }

    [Fact]
    public async Task GetDefaultKeywords_ReturnsVersionAndList()
    {
        var r = await server.GetDefaultKeywordsAsync(await Premium());
        Assert.NotNull(r);
        Assert.Equal("standin-1", r.Value.Version);
        Assert.Contains("porn", r.Value.Keywords);
    }

    [Fact]
    public async Task Ping_Connected_WithVersion()
    {
        var p = await server.PingAsync();
        Assert.True(p.Ok, p.Message);
        Assert.Equal("1.0.0-standin", p.Version);
    }

    [Fact]
    public async Task Ping_WrongAddress_Is404()
    {
        var p = await new LustServer(http, standIn.BaseUrl + "/wrong").PingAsync();
        Assert.False(p.Ok);
        Assert.Contains("HTTP 404", p.Message);
    }

    [Fact]
    public async Task Ping_RefusedConnection()
    {
        // A port that was free a moment ago and has nothing listening now.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var p = await new LustServer(http, $"http://127.0.0.1:{port}").PingAsync();
        Assert.False(p.Ok);
        Assert.Contains("refused", p.Message);
    }
}
