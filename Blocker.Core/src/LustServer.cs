using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace Blocker.Core;

/// <summary>
/// Talks to a LustManager server (an ABP.io backend). Endpoints live under
/// <c>{baseUrl}/api/services/app/{Service}/{Method}</c>. ABP wraps every response in an envelope:
/// <c>{ "result": ..., "success": true, "error": {...} }</c>. Non-API 200 responses (a captive-portal
/// login page, a reverse proxy, a VPN notice) are reported as such rather than as a JSON exception.
/// </summary>
public sealed class LustServer
{
    public sealed record PingResult(bool Ok, string Message, int Milliseconds, string Version);

    /// <summary>Quick health check — unauthenticated, version and round-trip time.</summary>
    public async Task<PingResult> PingAsync(CancellationToken ct = default)
    {
        // The stopwatch starts before the request, so every result, including timeouts and
        // connection failures, reports elapsed time since the call began.
        var sw = Stopwatch.StartNew();
        try
        {
            // The linked source adds a 15 s cap on top of the caller's token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            using var resp = await http.GetAsync(Url("Session/GetCurrentLoginInformations"), cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            var ms = (int)sw.ElapsedMilliseconds;
            // Gateway / certificate diagnosis.
            var status = (int)resp.StatusCode;
            // These gateway codes mean a certificate problem between a proxy or CDN and the
            // server, so they are checked before any attempt to read the body as JSON.
            if (status is 495 or 496 or 525 or 526)
                return new PingResult(false, $"The server's security certificate is not valid (HTTP {status}). Check the server's HTTPS/SSL setup.", ms, null);
            // 502-504 are standard gateway errors and 521-524 are origin-unreachable codes from a
            // fronting proxy; both mean the API itself never answered.
            if (status is (>= 502 and <= 504) or (>= 521 and <= 524))
                return new PingResult(false, $"The server is down or not answering right now (HTTP {status}). Try again in a few minutes.", ms, null);
            if (status == 404)
                return new PingResult(false, "The address is reachable but the LustManager API was not found there (HTTP 404). Check the server address.", ms, null);
            try
            {
                // A 200 that is not JSON, or JSON without an object "result", is not treated as
                // success; only the ABP envelope shape counts as a working server.
                var root = JsonDocument.Parse(body).RootElement;
                if (resp.IsSuccessStatusCode && root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object)
                {
                    var version = result.TryGetProperty("application", out var app) && app.TryGetProperty("version", out var v)
                                    ? v.GetString() : null;
                    return new PingResult(true, "Connected to the LustManager server.", ms, version);
                }
            }
            catch (JsonException) { /* HTML page or empty body — falls through below */ }
            // Only a 200 gets the proxy or login-page wording, because a non-API page answering
            // with 200 is the usual sign of something in between.
            return new PingResult(false, status == 200
                ? "The address answered, but not with the LustManager API. A proxy, VPN or Wi-Fi login page may be in the way."
                : $"The server answered with HTTP {status}.", ms, null);
        }
        catch (TaskCanceledException)
        {
            // This catches both the 15 s cap and cancellation by the caller's token, so a caller
            // cancel is also reported as a timeout.
            return new PingResult(false, "The server took too long to answer (15 s). Check the internet connection, VPN or firewall.", (int)sw.ElapsedMilliseconds, null);
        }
        catch (HttpRequestException ex)
        {
            // The inner exception tells DNS, refusal and TLS failures apart; anything else gets
            // the generic connection message.
            var msg = ex.InnerException switch
            {
                AuthenticationException => "A secure (HTTPS) connection could not be made. The PC date/time may be wrong, or something is intercepting the connection.",
                SocketException { SocketErrorCode: SocketError.HostNotFound } => "The server name could not be found. Check the internet connection and DNS.",
                SocketException { SocketErrorCode: SocketError.ConnectionRefused } => "The server refused the connection. Check the server address and port.",
                _ => "Could not connect to the server. Check the internet connection, VPN or firewall.",
            };
            return new PingResult(false, msg, (int)sw.ElapsedMilliseconds, null);
        }
    }
    private readonly HttpClient http;
    private readonly string baseUrl;

    public LustServer(HttpClient http, string baseUrl)
    {
        this.http = http;
        this.baseUrl = baseUrl;
    }

    private string Url(string path) => baseUrl.TrimEnd('/') + "/api/services/app/" + path;

    /// <summary>
    /// Performs a call and returns the unwrapped <c>result</c> element (default when there is none).
    /// A non-null <paramref name="body"/> is sent as JSON; other non-GET calls get an empty body.
    /// </summary>
    private async Task<JsonElement> Call(HttpMethod method, string path, string token, object? body = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, Url(path));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A non-GET call without a body still gets an empty content, so the request carries a body
        // even when nothing is sent.
        if (body != null)
            req.Content = JsonContent.Create(body, mediaType: null, options: Signing.Json);
        else if (method != HttpMethod.Get)
            req.Content = new ByteArrayContent(Array.Empty<byte>());

        HttpResponseMessage resp;
        try { resp = await http.SendAsync(req, ct); }
        catch (HttpRequestException) { throw new ApiException("Can't reach the LustManager server (offline?).", 0); }
        catch (TaskCanceledException) { throw new ApiException("The server took too long to answer.", 0); }

        var text = await resp.Content.ReadAsStringAsync(ct);
        // Stays default (Undefined) when the body is empty or not JSON, so the checks below fall
        // back to the status code alone.
        JsonElement root = default;
        try
        {
            if (!string.IsNullOrWhiteSpace(text))
                root = JsonDocument.Parse(text).RootElement.Clone();
        }
        catch (JsonException) { }

        // A 401 is checked first and always surfaces as status 401, which OptionalAsync and
        // ReadAccountAsync rely on to never swallow an expired session.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new ApiException("Your session expired. Please sign in again.", 401);
        // ABP can answer 200 with "success": false, so a successful status alone is not enough to
        // accept the response.
        if (!resp.IsSuccessStatusCode || root.ValueKind == JsonValueKind.Object && root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.False)
        {
            string? message = null;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var m))
                message = m.GetString();
            throw new ApiException(message ?? $"The server returned {(int)resp.StatusCode}.", (int)resp.StatusCode);
        }
        // Returns default (Undefined) when the envelope has no "result", such as void endpoints;
        // callers check ValueKind before reading.
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("result", out var result) ? result : default;
    }

    /// <summary>
    /// Runs an optional read and turns an ApiException other than 401 into the default value,
    /// so a missing piece never aborts the rest of whatever we're loading.
    /// </summary>
    private static async Task<T> OptionalAsync<T>(Func<Task<T>> read)
    {
        // A 401 is rethrown so a lost session still aborts the whole load.
        try { return await read(); }
        catch (ApiException ex) when (ex.Status != 401) { return default!; }
    }

    /// <summary>Login info, premium access, partner and tamper flags in one go — used for restore and background refresh.</summary>
    public async Task<AccountSnapshot> ReadAccountAsync(string token, CancellationToken ct = default)
    {
        // All four requests start before any await so they run concurrently; an exception from one
        // surfaces only when it is awaited.
        var userTask = Call(HttpMethod.Get, "Session/GetCurrentLoginInformations", token, ct: ct);
        var premiumTask = Call(HttpMethod.Post, "BlockerPartner/IsBlockerAccess", token, ct: ct);
        // Partner and flags are optional here — an account without a LustManager row is a normal
        // state right after first sign-in.
        var partnerTask = OptionalAsync(async () => { var p = await Call(HttpMethod.Post, "BlockerPartner/HasBlockerPartner", token, ct: ct); return p.ValueKind == JsonValueKind.String ? p.GetString() : null; });
        var flagsTask = OptionalAsync(async () =>
        {
            // A "not found" error here means the account has no flags row yet, which is recorded
            // as null flags rather than a failure.
            try { return await GetFlagsAsync(token, ct); }
            catch (ApiException ex) when (ex.Status != 401 && ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase)) { return null; }
        });

        var user = await userTask;
        // A missing user object is what an anonymous session returns, so it is reported as an
        // expired session even on HTTP 200.
        if (user.ValueKind != JsonValueKind.Object || !user.TryGetProperty("user", out var u) || u.ValueKind != JsonValueKind.Object)
            throw new ApiException("Your session expired. Please sign in again.", 401);
        static string Str(string n, in JsonElement e) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int? Pkg() => u.TryGetProperty("subscriptionPackageId", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null;
        // Only a JSON true counts as premium; any other value, or no result, is non-premium.
        var isPremium = (await premiumTask).ValueKind == JsonValueKind.True;
        var partner = await partnerTask;
        var flags = await flagsTask;

        return new AccountSnapshot
        {
            UserId = u.GetProperty("id").GetInt64(),
            Email = Str("emailAddress", u),
            Name = (Str("name", u) is { Length: > 0 } nm ? nm : Str("surname", u)).Trim(),
            PackageId = Pkg(),
            IsPremium = isPremium,
            PartnerEmail = string.IsNullOrWhiteSpace(partner) ? null : partner,
            HasBlockerRow = flags is not null,
            Flags = flags,
            SyncedUtc = DateTime.UtcNow,
        };
    }

    /// <summary>Tamper-protection flags.</summary>
    public async Task<ServerFlags> GetFlagsAsync(string token, CancellationToken ct = default)
    {
        var r = await Call(HttpMethod.Post, "BlockerPartner/UserBlockerStatus", token, ct: ct);
        // No result object is what an account without a blocker row gets: the same "not found"
        // that ReadAccountAsync records as null flags.
        if (r.ValueKind != JsonValueKind.Object) throw new ApiException("Blocker settings not found for this account.", 404);
        // A flag missing or not strictly true is read as off.
        bool Has(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        return new ServerFlags(Has("isUninstall"), Has("isShortFormBlock"), Has("isAccessibility"));
    }

    /// <summary>Sets a partner email; without one (null or empty) the server's default partner.</summary>
    public Task AddPartnerAsync(string token, string? email = null, CancellationToken ct = default)
        => Call(HttpMethod.Post, "BlockerPartner/AddPartner", token,
                string.IsNullOrWhiteSpace(email) ? (object)new { } : new { blockerPartnerEmail = email }, ct);

    /// <summary>
    /// Turns a tamper flag on or off on the server. <paramref name="group"/> is "uninstall", "shortform" or "accessibility".
    /// </summary>
    public Task SetGroupAsync(string token, string group, bool on, CancellationToken ct = default)
    {
        var method = group switch
        {
            "uninstall" => "ChangeUninstallStatus",
            "shortform" => "ChangeShortFormStatus",
            "accessibility" => "ChangeAccessibilityStatus",
            _ => throw new ArgumentException(nameof(group)),
        };
        // The new state goes in the query string as "input=true" or "input=false", not in a JSON
        // body.
        return Call(HttpMethod.Post, "BlockerPartner/" + method + "?input=" + (on ? "true" : "false"), token, ct: ct);
    }

    public async Task<List<ServerKeyword>> GetKeywordsAsync(string token, CancellationToken ct = default)
    {
        var r = await Call(HttpMethod.Get, "UserBlockerKeyword/GetKeywordsByUserId", token, ct: ct);
        var list = new List<ServerKeyword>();
        if (r.ValueKind == JsonValueKind.Array)
            foreach (var e in r.EnumerateArray())
                if (e.TryGetProperty("id", out var id) && e.TryGetProperty("keyword", out var kw) && kw.GetString() is { Length: > 0 } k)
                    list.Add(new ServerKeyword(id.GetInt32(), k));
        return list;
    }

    public Task AddKeywordAsync(string token, string keyword, CancellationToken ct = default)
        => Call(HttpMethod.Post, "UserBlockerKeyword/CreateOrEdit", token, new { keyword }, ct);

    public Task DeleteKeywordAsync(string token, int id, CancellationToken ct = default)
        => Call(HttpMethod.Delete, $"UserBlockerKeyword/Delete?Id={id}", token, ct: ct);

    public Task RequestKeywordDeletionAsync(string token, int id, CancellationToken ct = default)
        => Call(HttpMethod.Post, $"BlockerPartner/RequestBlockerKeywordDeletion?keywordId={id}", token, ct: ct);

    /// <summary>The shared default keyword list. Null when the call fails or the answer has no keyword list.</summary>
    public async Task<(string Version, List<string> Keywords)?> GetDefaultKeywordsAsync(string token, CancellationToken ct = default)
    {
        try
        {
            var r = await Call(HttpMethod.Post, "BlockerPartner/BlockerKeywords", token, ct: ct);
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("keywords", out var list) || list.ValueKind != JsonValueKind.Array) return null;
            // Blank and null entries are dropped, so an array of only blanks gives an empty list,
            // not null.
            var kws = list.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToList();
            // A missing version becomes an empty string, not null.
            return (r.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "", kws);
        }
        catch (ApiException) { return null; }
    }
}
