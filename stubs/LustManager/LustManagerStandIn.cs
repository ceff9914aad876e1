// LustManager stand-in: the LustManager server (an ABP backend) is not available here, so this app
// answers exactly the calls Blocker.Core's LustServer makes, from accounts in seed.json, with all
// state in memory per app instance. Answers use ABP's envelope { result, success } or
// { success: false, error: { message } }; a bearer token the stand-in did not issue gets 401.
//
// Sign-in:  POST /api/TokenAuth/Authenticate { userNameOrEmailAddress, password } -> { accessToken }
// Partner side (stand-in only, no token; on the real system this happens on the website):
//   GET  /api/standin/requests[?email=]     pending requests (of one account, or all)
//   POST /api/standin/requests/{id}/approve  a group request turns that flag off; a keyword
//                                            request deletes the keyword
//   POST /api/standin/requests/{id}/deny     leaves everything as it is
using System.Net.Http.Json;
using System.Text.Json;

namespace LustManager;

public static class LustManagerStandIn
{
    private const string App = "/api/services/app/";
    private static readonly string[] Groups = ["uninstall", "shortform", "accessibility"];

    /// <summary>Starts a fresh instance in-process on a free loopback port.</summary>
    public static async Task<RunningStandIn> StartAsync(string? seedPath = null)
    {
        List<string> args = ["--urls", "http://127.0.0.1:0"];
        if (seedPath != null) args.AddRange(["--seed", seedPath]);
        var app = Build([.. args], quiet: true);
        await app.StartAsync();
        return new RunningStandIn(app, app.Urls.First());
    }

    /// <summary>Signs in through the API and returns the access token.</summary>
    public static async Task<string> GetTokenAsync(HttpClient http, string baseUrl, string email, string password)
    {
        using var resp = await http.PostAsJsonAsync(baseUrl.TrimEnd('/') + "/api/TokenAuth/Authenticate",
                                                    new { userNameOrEmailAddress = email, password });
        var root = await resp.Content.ReadFromJsonAsync<JsonElement>();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Sign-in failed ({(int)resp.StatusCode}): {root}");
        return root.GetProperty("result").GetProperty("accessToken").GetString()!;
    }

    /// <summary>Builds the app Program runs; args as for dotnet run (--urls, --seed).</summary>
    public static WebApplication Build(string[] args, bool quiet = false)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (quiet) builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "LustManager.seed.json");
        builder.Services.AddSingleton(new StandInState(Seed.Load(seed)));
        var app = builder.Build();
        Map(app);
        return app;
    }

    private static IResult Ok(object? result) => Results.Json(new { result, success = true });
    private static IResult Fail(int status, string message) =>
        Results.Json(new { result = (object?)null, success = false, error = new { message }, unAuthorizedRequest = status == 401 }, statusCode: status);
    private static IResult NoRow() => Fail(404, "Blocker settings not found for this account.");

    private static string? Bearer(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.Length == 0 ? null : h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : h;
    }

    /// <summary>Runs f for the caller's account under the state lock; 401 without a known token.</summary>
    private static IResult Authed(HttpContext c, StandInState s, Func<Account, IResult> f)
    {
        lock (s.Gate)
            return Bearer(c) is { } t && s.FindByToken(t) is { } a ? f(a) : Fail(401, "Current user did not login to the application!");
    }

    /// <summary>A JSON body's string property (case-insensitive, as ABP binds), or null.</summary>
    private static async Task<Func<string, string?>> Body(HttpContext c)
    {
        JsonElement root = default;
        try { root = await JsonSerializer.DeserializeAsync<JsonElement>(c.Request.Body); } catch (JsonException) { }
        return name => root.ValueKind == JsonValueKind.Object
            ? root.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.String or JsonValueKind.Number } v ? v.ToString() : null
            : null;
    }

    private static int? QueryInt(HttpContext c, string name) => int.TryParse(c.Request.Query[name], out var i) ? i : null;

    private static void Map(WebApplication app)
    {
        app.MapPost("/api/TokenAuth/Authenticate", async (HttpContext c, StandInState s) =>
        {
            var body = await Body(c);
            lock (s.Gate)
            {
                var a = s.FindByEmail(body("userNameOrEmailAddress"));
                if (a == null || a.Seed.Password != body("password"))
                    return Fail(400, "Login failed! Invalid user name or password.");
                var life = TimeSpan.FromDays(1);
                return Ok(new { accessToken = s.IssueToken(a, life), expireInSeconds = (int)life.TotalSeconds, userId = a.Id });
            }
        });

        // Anonymous callers (PingAsync) get a null user; an unknown token gets 401.
        app.MapGet(App + "Session/GetCurrentLoginInformations", (HttpContext c, StandInState s) =>
        {
            object? user = null;
            if (Bearer(c) is { } t)
                lock (s.Gate)
                {
                    if (s.FindByToken(t) is not { } a) return Fail(401, "Current user did not login to the application!");
                    user = new { id = a.Id, name = a.Seed.Name, surname = a.Seed.Surname, emailAddress = a.Seed.Email, subscriptionPackageId = a.Seed.PackageId };
                }
            return Ok(new { user, tenant = (object?)null, application = new { version = s.Seed.Version } });
        });

        app.MapPost(App + "BlockerPartner/IsBlockerAccess", (HttpContext c, StandInState s) => Authed(c, s, a => Ok(a.Seed.Premium)));
        app.MapPost(App + "BlockerPartner/HasBlockerPartner", (HttpContext c, StandInState s) => Authed(c, s, a => Ok(a.Row?.Partner)));
        app.MapPost(App + "BlockerPartner/UserBlockerStatus", (HttpContext c, StandInState s) => Authed(c, s, a => a.Row is not { } r ? NoRow()
            : Ok(new { isUninstall = r.Flags["uninstall"], isShortFormBlock = r.Flags["shortform"], isAccessibility = r.Flags["accessibility"] })));

        app.MapPost(App + "BlockerPartner/AddPartner", async (HttpContext c, StandInState s) =>
        {
            var email = (await Body(c))("blockerPartnerEmail")?.Trim();
            return Authed(c, s, a =>
            {
                if (!a.Seed.Premium) return Fail(403, "Partner protection needs a premium subscription.");
                if (a.Row != null) return Fail(400, "This account already has a blocker partner.");
                if (!string.IsNullOrEmpty(email) && (!email.Contains('@') || s.FindByEmail(email) == a))
                    return Fail(400, "The partner's email address is not valid.");
                a.Row = new BlockerRow(string.IsNullOrEmpty(email) ? s.Seed.DefaultPartnerEmail : email);
                return Ok(null);
            });
        });

        // true turns the flag on at once (and drops a pending request to turn it off); false asks the partner.
        foreach (var (method, group) in new[] { ("ChangeUninstallStatus", "uninstall"), ("ChangeShortFormStatus", "shortform"), ("ChangeAccessibilityStatus", "accessibility") })
            app.MapPost(App + "BlockerPartner/" + method, (HttpContext c, StandInState s) =>
            {
                if (!bool.TryParse(c.Request.Query["input"], out var on)) return Fail(400, "The input field is required (true or false).");
                return Authed(c, s, a =>
                {
                    if (a.Row == null) return NoRow();
                    if (on)
                    {
                        a.Row.Flags[group] = true;
                        s.Requests.RemoveAll(r => r.Account == a && r.Group == group && r.Status == "pending");
                    }
                    else if (a.Row.Flags[group]) s.Request(a, group);
                    return Ok(null);
                });
            });

        app.MapGet(App + "UserBlockerKeyword/GetKeywordsByUserId", (HttpContext c, StandInState s) =>
            Authed(c, s, a => Ok(a.Keywords.Select(k => new { id = k.Id, keyword = k.Text, userId = a.Id }).ToList())));

        // { keyword } adds; { id, keyword } edits one of the account's own.
        app.MapPost(App + "UserBlockerKeyword/CreateOrEdit", async (HttpContext c, StandInState s) =>
        {
            var body = await Body(c);
            var text = body("keyword")?.Trim();
            var id = int.TryParse(body("id"), out var i) ? i : (int?)null;
            return Authed(c, s, a =>
            {
                if (string.IsNullOrEmpty(text) || text.Length > 100) return Fail(400, "A keyword must be 1 to 100 characters.");
                if (a.Keywords.Any(k => k.Id != id && k.Text.Equals(text, StringComparison.OrdinalIgnoreCase)))
                    return Fail(400, "This keyword already exists.");
                if (id == null) s.AddKeyword(a, text);
                else if (a.Keywords.FirstOrDefault(k => k.Id == id) is { } k) k.Text = text;
                else return Fail(404, "Keyword not found.");
                return Ok(null);
            });
        });

        app.MapDelete(App + "UserBlockerKeyword/Delete", (HttpContext c, StandInState s) => Authed(c, s, a =>
        {
            if (a.Keywords.FirstOrDefault(k => k.Id == QueryInt(c, "Id")) is not { } k) return Fail(404, "Keyword not found.");
            s.DeleteKeyword(a, k);
            return Ok(null);
        }));

        app.MapPost(App + "BlockerPartner/RequestBlockerKeywordDeletion", (HttpContext c, StandInState s) => Authed(c, s, a =>
        {
            if (a.Keywords.FirstOrDefault(k => k.Id == QueryInt(c, "keywordId")) is not { } k) return Fail(404, "Keyword not found.");
            if (a.Row == null) return NoRow();
            s.Request(a, "keyword", k);
            return Ok(null);
        }));

        app.MapPost(App + "BlockerPartner/BlockerKeywords", (HttpContext c, StandInState s) =>
            Authed(c, s, a => Ok(new { version = s.Seed.DefaultKeywords.Version, keywords = s.Seed.DefaultKeywords.Keywords })));

        // The partner's side.
        app.MapGet("/api/standin/requests", (string? email, StandInState s) =>
        {
            lock (s.Gate)
            {
                var a = email == null ? null : s.FindByEmail(email);
                if (email != null && a == null) return Fail(404, "Account not found.");
                return Ok(s.Requests.Where(r => r.Status == "pending" && (a == null || r.Account == a)).Select(r => r.Dto()).ToList());
            }
        });
        foreach (var decision in new[] { "approve", "deny" })
            app.MapPost("/api/standin/requests/{id:int}/" + decision, (int id, StandInState s) =>
            {
                lock (s.Gate)
                {
                    if (s.Requests.FirstOrDefault(r => r.Id == id) is not { } r) return Fail(404, "Request not found.");
                    if (r.Status != "pending") return Fail(400, $"This request is already {r.Status}.");
                    r.Status = decision == "approve" ? "approved" : "denied";
                    if (r.Status == "approved" && Groups.Contains(r.Group) && r.Account.Row != null) r.Account.Row.Flags[r.Group] = false;
                    if (r.Status == "approved" && r.Account.Keywords.FirstOrDefault(k => k.Id == r.KeywordId) is { } k) s.DeleteKeyword(r.Account, k);
                    return Ok(r.Dto());
                }
            });
    }
}

/// <summary>A started in-process stand-in; dispose to stop it.</summary>
public sealed class RunningStandIn(WebApplication app, string baseUrl) : IAsyncDisposable
{
    private readonly HttpClient http = new();
    public WebApplication App { get; } = app;
    /// <summary>e.g. http://127.0.0.1:41234 (no trailing slash).</summary>
    public string BaseUrl { get; } = baseUrl.TrimEnd('/');
    /// <summary>The instance's in-memory state, for checks a test can't make through the API.</summary>
    public StandInState State => App.Services.GetRequiredService<StandInState>();

    public Task<string> TokenAsync(string email, string password) => LustManagerStandIn.GetTokenAsync(http, BaseUrl, email, password);

    public async ValueTask DisposeAsync()
    {
        http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
