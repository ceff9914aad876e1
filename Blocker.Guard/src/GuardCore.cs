/*
 * Holds the guard's persisted state and handles account, setting, keyword and partner operations
 * between pipe commands and the remote account server. Settings are loaded from a protected store
 * at construction, changed under one lock object and written back after each change. SyncAsync
 * pulls the account snapshot, user keywords and default keywords, then merges them in Apply. Under
 * a premium account, turning a protection on takes effect at once, while turning it off becomes a
 * request to an accountability partner; enables the server rejects are queued and retried on the
 * next sync. A dirty flag tells ApplyProtectionsIfNeeded when to re-evaluate folder and service
 * locks.
 */
using System.IO.Pipes;
using System.Text.Json;
using Serilog;
using Blocker.Core;

namespace Blocker.Guard;

/// <summary>
/// Most members that read or change _data, _activity or _clock take _gate, and awaited server calls
/// are made outside it, so a slow request does not block readers such as Snapshot.
/// </summary>
public sealed class GuardCore
{
    /// <summary>
    /// Guards _data, _activity, _clock and the swap of _cfg with _server; Activity does not lock,
    /// so its callers take _gate first.
    /// </summary>
    private readonly object _gate = new();
    private readonly ILogger _log = Log.ForContext<GuardCore>();
    private AppConfig _cfg = AppConfig.Load();
    /// <summary>
    /// Write time of the config file when the service was constructed, or MinValue if there is no
    /// file; ReloadConfigIfChanged reloads only when the current stamp differs from this one.
    /// </summary>
    private DateTime _cfgStamp =
        File.Exists(Paths.Config) ? File.GetLastWriteTimeUtc(Paths.Config) : DateTime.MinValue;
    /// <summary>
    /// Not readonly because ReloadConfigIfChanged replaces it when the server address in the config
    /// changes.
    /// </summary>
    private LustServer _server;
    /// <summary>
    /// One client is shared by every LustServer instance created here, and each request gives up
    /// after 25 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Lets one sync run at a time; SyncAsync releases it in a finally block, so a failing sync
    /// still frees it.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private PersistedData _data;
    /// <summary>
    /// Newest entry first, capped at 200 by Activity, and held only in memory, so it starts empty
    /// after a restart.
    /// </summary>
    private readonly LinkedList<string> _activity = new();
    public AppConfig Config => _cfg; // re-reads when config.json changes (live server switching)
    /// <summary>
    /// Seeded from the persisted LastSeenUtc and fed server and local times through Observe; Save
    /// copies its value back into _data.
    /// </summary>
    private MonotonicClock _clock;
    public string DeviceId => _data.DeviceId;
    public KeywordMatcher Matcher { get; private set; }
    /// <summary>
    /// Starts true, so the first call to ApplyProtectionsIfNeeded does the work; volatile because
    /// sync, logout and setting changes set it while the protection loop reads it without the lock.
    /// </summary>
    private volatile bool _protectionsDirty = true;

    // ---- tamper locks applied this session (record so we only apply once) ----
    private bool? _appliedLock, _appliedDataLock;

    public GuardCore()
    {
        // Refuse to send the token over an unencrypted connection (unless talking
        // to a local dev server). This also protects a wrongly edited config.json.
        if (!Uri.TryCreate(_cfg.LustApiBase, UriKind.Absolute, out var apiUri)
            || (apiUri.Scheme != "https" && !apiUri.IsLoopback))
            throw new InvalidOperationException("LustApiBase must be https (or localhost for development).");
        // The order below matters: the clock starts from the loaded LastSeenUtc, and the matcher
        // is built only once the keyword lists exist.
        _server = new LustServer(_http, _cfg.LustApiBase);
        _data = Load();
        _clock = new MonotonicClock(_data.LastSeenUtc);
        // Seeds only an empty list, so a list already fetched from the server is not replaced at
        // startup.
        if (_data.DefaultKeywords.Count == 0) SeedDefaultKeywords();
        Matcher = BuildMatcher();
    }

    /// <summary>
    /// A read or parse failure, or a document that deserializes to null, yields a fresh
    /// PersistedData, so a damaged settings file resets to defaults instead of stopping the
    /// service.
    /// </summary>
    private static PersistedData Load()
    {
        try
        {
            var json = SecureStore.ReadString(Paths.Settings);
            if (json != null)
                return JsonSerializer.Deserialize<PersistedData>(json, Signing.Json)
                       ?? new PersistedData();
        }
        catch (Exception ex) { Log.Warning(ex, "Settings could not be read; starting with defaults."); }
        return new PersistedData();
    }

    private void Save()
    {
        // Copies the clock's value first, so the stored timestamp keeps pace with every save.
        _data.LastSeenUtc = _clock.LastSeenUtc;
        // Only access and IO errors are caught; the data stays in memory, so the next Save writes
        // it again.
        try
        {
            SecureStore.WriteString(Paths.Settings, JsonSerializer.Serialize(_data, Signing.Json));
        }
        catch (UnauthorizedAccessException ex) { _log.Warning(ex, "Settings could not be saved (will retry)"); }
        catch (IOException ex) { _log.Warning(ex, "Settings could not be saved (will retry)"); }
    }

    /// <summary>
    /// Reads the "keywords" array from the file next to the executable and drops null and blank
    /// entries; a missing file or a missing property is logged and leaves the list empty.
    /// </summary>
    private void SeedDefaultKeywords()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory, "keywords.default.json")));
            _data.DefaultKeywords = doc.RootElement.GetProperty("keywords")
                .EnumerateArray().Select(x => x.GetString()!).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            Save();
        }
        catch (Exception ex) { _log.Warning(ex, "Default keyword list missing"); }
    }

    /// <summary>
    /// Order is filtered defaults, then ExtraKeywords, then the text of the user keywords; callers
    /// assign a new matcher rather than changing the current one.
    /// </summary>
    private KeywordMatcher BuildMatcher() => new(
        KeywordMatcher.WithoutEverydayWords(_data.DefaultKeywords)
            .Concat(KeywordMatcher.ExtraKeywords)
            .Concat(_data.UserKeywords.Select(k => k.Keyword)));

    public IEnumerable<string> Blocklist()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "blocklist.default.txt");
        // Skips lines whose first non-space character is '#', but keeps blank lines; a missing
        // file gives an empty sequence.
        return File.Exists(path) ? File.ReadAllLines(path).Where(l => !l.TrimStart().StartsWith('#')) : [];
    }

    /// <summary>
    /// Read from the store on each access, so a login or logout is seen at once without any cached
    /// copy.
    /// </summary>
    private string? Token => SecureStore.ReadString(Paths.Token);
    /// <summary>
    /// With a snapshot, its premium flag decides; with no snapshot, holding a token alone counts as
    /// locked, for example right after sign-in before the first sync.
    /// </summary>
    public bool IsLocked { get { lock (_gate) return _data.Snapshot?.IsPremium ?? Token != null; } }
    public bool UninstallProtected { get { lock (_gate) return UninstallPolicy.IsProtected(_data.Snapshot, Token != null, _data.UninstallProtectLocal); } }
    public bool UninstallUnlocked => !UninstallProtected;

    /// <summary>
    /// A setting missing from Toggles counts as on.
    /// </summary>
    public bool IsEnabled(string setting)
    { lock (_gate) return _data.Toggles.GetValueOrDefault(setting, true); }
    /// <summary>
    /// A copy, so callers can read it after the lock is released without seeing later changes.
    /// </summary>
    public Dictionary<string, bool> TogglesSnapshot()
    { lock (_gate) return new Dictionary<string, bool>(_data.Toggles); }
    public DateTime Now() { lock (_gate) return _clock.NowUtc(); }

    private void Activity(string text)
    {
        _log.Information("{Activity}", text);
        // Stamped with local time; the loop below drops the oldest entries once the count passes
        // 200.
        _activity.AddFirst($"{DateTime.Now:yyyy-MM-dd HH:mm}  {text}");
        while (_activity.Count > 200) _activity.RemoveLast();
    }

    public List<string> ActivityLog()
    { lock (_gate) return [.. _activity]; }

    /// <summary>
    /// UninstallUnlocked, UninstallProtected and IsLocked take _gate again inside this lock, which
    /// works because the lock is reentrant on the same thread.
    /// </summary>
    public GuardState Snapshot()
    {
        lock (_gate)
        {
            var a = _data.Snapshot;
            // StateFresh is true only when the last sync was under 10 minutes ago; BlockedToday is
            // 0 when today's local date has no entry.
            return new GuardState
            {
                Version = UpdatePackage.InstalledVersion(AppContext.BaseDirectory).ToString(),
                SignedIn = a != null || Token != null,
                Email = a?.Email ?? "", Name = a?.Name ?? "",
                PackageId = a?.PackageId, IsPremium = a?.IsPremium ?? false,
                StateFresh = a != null && DateTime.UtcNow - a.SyncedUtc < TimeSpan.FromMinutes(10),
                PartnerEmail = a?.PartnerEmail,
                Toggles = new Dictionary<string, bool>(_data.Toggles),
                Keywords = [.. Matcher.Keywords],
                UserKeywords = _data.UserKeywords.Select(k => k.Keyword).ToList(),
                BlockedToday = _data.BlockedByDay.GetValueOrDefault(DateTime.Now.ToString("yyyy-MM-dd")),
                OfflineUntilUtc = null,
                LastSyncUtc = a?.SyncedUtc,
                UninstallUnlocked = UninstallUnlocked,
                UninstallProtected = UninstallProtected,
                Locked = IsLocked
            };
        }
    }

    // ---- login / logout ----
    public async Task<PipeResponse> LoginAsync(string token)
    {
        // Reading the account with the token checks it before anything is stored; an API failure
        // returns its message and leaves the state as it was.
        AccountSnapshot account;
        try { account = await _server.ReadAccountAsync(token); }
        catch (ApiException ex) { return Fail(ex.Message); }

        lock (_gate)
        {
            var existing = _data.Snapshot;
            // A stored premium snapshot for a different user id blocks sign-in; the same user, or
            // a non-premium snapshot, is let through.
            if (existing != null && existing.IsPremium && existing.UserId != account.UserId)
                return Fail("Protection is locked to another account on this PC. Ask its accountability partner to approve an unlock first.");
            try
            {
                // The token is written before the snapshot is replaced, so a failed write keeps
                // the previous snapshot.
                SecureStore.WriteString(Paths.Token, token);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                _log.Error(ex, "Session could not be saved");
                return Fail("Could not save the sign-in on this PC. Please restart the PC and try again.");
            }
            _data.Snapshot = account;
            _clock.Observe(DateTime.UtcNow);
            Save();
            Activity("Signed in as " + account.Email + (account.IsPremium ? " (Premium)" : ""));
        }
        // The first sync runs in the background so login returns at once; its failures are only
        // logged.
        _ = Task.Run(async () => { try { await SyncAsync(); } catch (Exception ex) { _log.Warning(ex, "First sync failed"); } });
        return Ok();
    }

    public PipeResponse Logout()
    {
        lock (_gate)
        {
            // Sign-out is refused while uninstall protection is on; nothing changes in that case.
            if (UninstallProtected)
                return Fail("Uninstall protection is ON, so you can't sign out. Turn Uninstall protection OFF first (Premium: your partner must approve).");
            // The token is removed first, and if that fails the snapshot and settings are left
            // untouched.
            try { File.Delete(Paths.Token); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                _log.Error(ex, "Session could not be removed");
                return Fail("Could not sign out on this PC. Please restart the PC and try again.");
            }
            _data.Snapshot = null;
            // Signed out, the data folder lock is no longer needed; the next round lifts it.
            _protectionsDirty = true;
            Save();
            Activity("Signed out");
        }
        return Ok();
    }

    // Pick up a changed server address without restarting (the in-flight timer's
    // next tick uses the new one; a request already in flight finishes at the old one).
    private void ReloadConfigIfChanged()
    {
        try
        {
            // Compares only the file's write time, so a config saved without changes but with a
            // new timestamp is reloaded too.
            var stamp = File.Exists(Paths.Config) ? File.GetLastWriteTimeUtc(Paths.Config) : DateTime.MinValue;
            if (stamp == _cfgStamp) return;
            var fresh = AppConfig.Load();
            // An address that is not https and not loopback is ignored, but its stamp is still
            // recorded below, so the same file is not read again until it changes.
            if (Uri.TryCreate(fresh.LustApiBase, UriKind.Absolute, out var u)
                && (u.Scheme == "https" || u.IsLoopback))
            {
                // The config and the server client are swapped together under the lock, so readers
                // never see one without the other.
                lock (_gate) { _cfg = fresh; _server = new LustServer(_http, fresh.LustApiBase);
                               Activity("Server address changed to " + fresh.LustApiBase); }
            }
            _cfgStamp = stamp;
        }
        catch (Exception ex) { _log.Debug(ex, "config reload skipped"); }
    }

    // ---- sync ----
    public async Task<PipeResponse> PingAsync()
    {
        // Reloads first so the ping and its message use the latest address; the message holds the
        // base URL, the round-trip time and the API version when the server reports one.
        ReloadConfigIfChanged();
        var p = await _server.PingAsync();
        return new PipeResponse { Ok = p.Ok, Message = $"{p.Message} ({_cfg.LustApiBase}, {p.Milliseconds} ms{(p.Version == null ? "" : ", API " + p.Version)})" };
    }

    public async Task<PipeResponse> SyncAsync()
    {
        ReloadConfigIfChanged();
        var token = Token;
        // With no token there is nothing to sync, and the server is not contacted.
        if (token == null) return Ok(); // not signed in yet

        // concurrent syncs would both try to enroll the partner row and one would 409
        if (!await _syncLock.WaitAsync(TimeSpan.FromSeconds(30))) return Ok();
        try { return await SyncInnerAsync(token); }
        finally { _syncLock.Release(); }
    }

    private async Task<PipeResponse> SyncInnerAsync(string token)
    {
        try
        {
            // Order: account, partner enrolment when needed, user keywords, default keywords at
            // most every 12 hours, queued enables, a fresh account read if any enables were sent,
            // then Apply under the lock.
            var snap = await _server.ReadAccountAsync(token);
            // A premium account without a blocker row is enrolled, then read again so the snapshot
            // shows the row; a 401 here reaches the outer handler.
            if (snap.IsPremium && !snap.HasBlockerRow)
            {
                try
                {
                    await _server.AddPartnerAsync(token);
                    snap = await _server.ReadAccountAsync(token);
                    lock (_gate) Activity("Partner protection set up on the server");
                }
                catch (ApiException ex) when (ex.Status != 401)
                {
                    _log.Warning("AddPartner failed: {Msg}", ex.Message);
                }
            }
            List<ServerKeyword>? keywords = null;
            // Left null when the fetch fails with anything but 401, and Apply then keeps the
            // current user keywords.
            try { keywords = await _server.GetKeywordsAsync(token); }
            catch (ApiException ex) when (ex.Status != 401) { }

            (string, List<string>)? defaults = null;
            // DefaultKeywordsFetchedUtc moves forward only when Apply receives a non-empty list,
            // so an empty reply is fetched again next sync; an API error here skips Apply
            // entirely.
            if (DateTime.UtcNow - _data.DefaultKeywordsFetchedUtc > TimeSpan.FromHours(12))
                defaults = await _server.GetDefaultKeywordsAsync(token);

            // Work through changes that were approved while we were offline.
            string[] pending;
            // Copied under the lock so removals and additions from other threads do not disturb
            // the loop.
            lock (_gate) pending = _data.PendingEnable.ToArray();
            foreach (var group in pending)
            {
                // A group leaves the queue only after the server accepts it; a failure keeps it
                // queued for the next sync.
                try { await _server.SetGroupAsync(token, group, true); lock (_gate) _data.PendingEnable.Remove(group); }
                catch (ApiException ex) when (ex.Status != 401) { }
            }
            // Read again so the snapshot's flags include the enables just sent.
            if (pending.Length > 0) snap = await _server.ReadAccountAsync(token);

            lock (_gate) Apply(snap, keywords, defaults);
            return Ok();
        }
        catch (ApiException ex) when (ex.Status == 401)
        {
            // The stored snapshot and toggles stay as they are, so protection remains while the
            // user signs in again.
            lock (_gate) Activity("Session expired: please sign in again (protection stays on)");
            return Fail(ex.Message);
        }
        catch (ApiException ex)
        {
            // Other API errors report success with an Error text, leaving the last applied state
            // in place.
            return new PipeResponse { Ok = true, Error = ex.Message }; // lock holds; just couldn't refresh
        }
    }

    private void Apply(AccountSnapshot snap, List<ServerKeyword>? keywords,
        (string version, List<string> words)? defaults)
    {
        var before = _data.Snapshot;
        // Called only from SyncInnerAsync while _gate is held.
        _clock.Observe(snap.SyncedUtc);
        _data.Snapshot = snap;

        // Compares nullable values: with no earlier snapshot, before?.IsPremium is null, so a
        // first non-premium sync still logs the plan message.
        if (before?.IsPremium != snap.IsPremium)
            Activity(snap.IsPremium ? "Premium is active: settings follow your TeltaTec account"
                                    : "Plan is not Premium: you control every setting");
        // Flags are mirrored only for premium snapshots that carry flags, and each setting
        // MirrorFlags reports is logged with its new value.
        if (snap is { IsPremium: true, Flags: { } flags })
            foreach (var name in ServerSync.MirrorFlags(_data.Toggles, flags))
                Activity($"{name} turned {(_data.Toggles[name] ? "on" : "off")} (server)");

        var changed = false;
        // An empty default list is ignored, keeping the current list and its fetch time.
        if (defaults is { } d && d.words.Count > 0)
        {
            _data.DefaultKeywords = d.words;
            _data.DefaultKeywordsVersion = d.version;
            _data.DefaultKeywordsFetchedUtc = DateTime.UtcNow;
            changed = true;
        }
        // Replaced only when the keyword texts differ in content or order; a change to ids alone,
        // with the same texts, is not applied.
        if (keywords != null
            && !keywords.Select(k => k.Keyword).SequenceEqual(_data.UserKeywords.Select(k => k.Keyword)))
        {
            _data.UserKeywords = keywords;
            changed = true;
        }
        // The matcher is rebuilt only when one of its keyword lists changed.
        if (changed) Matcher = BuildMatcher();

        _protectionsDirty = true; // re-check folder lock even when the flags didn't change
        foreach (var resolved in ServerSync.ResolveRequests(_data.Requests, snap.Flags, keywords, DateTime.UtcNow))
            Activity($"Your partner approved: {resolved.Label}");
        // Keeps the 100 highest ids, the newest ones since ids come from an increasing counter;
        // for example 130 requests drop to the 100 with the largest ids.
        if (_data.Requests.Count > 100)
            _data.Requests = _data.Requests.OrderByDescending(r => r.Id).Take(100).ToList();
        Save();
    }

    // ---- setting changes ----
    private async Task<PipeResponse> SetUninstallProtectionAsync(bool on)
    {
        // Premium is decided as in IsLocked. On premium, switching off needs partner approval and
        // switching on enables the server group; otherwise only the local flag changes.
        var token = Token;
        bool premium; lock (_gate) premium = _data.Snapshot?.IsPremium ?? token != null;

        if (premium)
        {
            if (!on) return Needs();
            // A non-401 failure queues the group for the next sync; a 401 is not caught here and
            // leaves this method.
            try { if (token != null) await _server.SetGroupAsync(token, ServerGroups.Uninstall, true); }
            catch (ApiException ex) when (ex.Status != 401)
            { lock (_gate) _data.PendingEnable.Add(ServerGroups.Uninstall); }
            lock (_gate) { Activity("Uninstall protection turned on"); Save(); }
            // Syncs afterwards so the local toggles take the server's flags.
            await SyncAsync();
        }
        else
        {
            // Marking protections dirty makes the next protection round lock or unlock the install
            // folder for the new value.
            lock (_gate) { _data.UninstallProtectLocal = on; _protectionsDirty = true; Save(); Activity("Uninstall protection turned " + (on ? "on" : "off")); }
        }
        return Ok();
    }

    public async Task<PipeResponse> SetToggleAsync(string setting, bool on)
    {
        // Uninstall protection has its own path because it is not stored in Toggles.
        if (setting == Settings.Uninstall) return await SetUninstallProtectionAsync(on);
        if (!Settings.Toggles.Contains(setting)) return Fail("Unknown setting.");
        // The server changes whole groups, so one toggle can switch several settings on together.
        var group = ServerGroups.GroupOf(setting);
        var token = Token;
        bool premium;
        lock (_gate) premium = _data.Snapshot?.IsPremium ?? token != null;

        // Without premium the change is local only and takes effect at once in both directions.
        if (!premium) // plain account / offline
        {
            lock (_gate) { _data.Toggles[setting] = on; Save(); Activity(setting + " turned " + (on ? "on" : "off")); }
            return Ok();
        }

        if (!on) return Needs(); // turning off is always a request under premium

        // turning ON is instant; the server change follows (or the next sync repairs it)
        lock (_gate) foreach (var s in ServerGroups.Members(group)) _data.Toggles[s] = true;
        // Every member of the group was set on locally just before this call, so protection starts
        // even when the server call fails and is queued.
        try { if (token != null) await _server.SetGroupAsync(token, group, true); }
        catch (ApiException ex) when (ex.Status != 401)
        { lock (_gate) _data.PendingEnable.Add(group); }
        lock (_gate) { Save(); Activity(group + " turned on"); }
        await SyncAsync();
        return Ok();
    }

    public async Task<PipeResponse> RequestChangeAsync(string setting)
    {
        var token = Token;
        if (token == null) return Fail("Please sign in first.");
        // Any other setting resolves through GroupOf, and an unknown one comes back null.
        var group = setting == Settings.Uninstall ? ServerGroups.Uninstall : ServerGroups.GroupOf(setting);
        if (group == null) return Fail("Unknown setting.");
        // Asks the server to switch the group off; a failure returns its message without recording
        // a local request.
        try { await _server.SetGroupAsync(token, group, false); }
        catch (ApiException ex) { return Fail(ex.Message); }
        lock (_gate)
        {
            var dup = _data.Requests.FirstOrDefault(r => r.Group == group && r.Status == RequestStatus.Pending);
            // A repeat for a group that already has a pending request raises its SendCount instead
            // of adding another entry.
            if (dup != null) dup.SendCount++;
            else _data.Requests.Add(new LocalRequest { Id = _data.NextRequestId++, Group = group,
                Label = GroupLabel(group), CreatedUtc = DateTime.UtcNow });
            Save(); Activity("Request sent to your partner: " + GroupLabel(group));
        }
        return Ok();
    }

    /// <summary>
    /// Unknown groups fall back to their own name as the label.
    /// </summary>
    private static string GroupLabel(string group) => group switch
    {
        ServerGroups.Uninstall => "Uninstall TeltaTec Blocker",
        ServerGroups.ShortForm => "Short videos (YouTube Shorts, Facebook/Instagram Reels, TikTok)",
        ServerGroups.Accessibility => "Content protection (DNS, websites, browser policy, keywords, blur)",
        _ => group,
    };

    public async Task<PipeResponse> AddKeywordAsync(string keyword)
    {
        keyword = (keyword ?? "").Trim();
        // Measured after trimming, so " a " becomes "a" with length 1 and is rejected.
        if (keyword.Length is < 2 or > 100) return Fail("A keyword must be 2 to 100 characters.");
        var token = Token;
        if (token == null) return Fail("Please sign in first.");
        // Compares hashes against every keyword in the matcher, built-in ones included, so a
        // duplicate of a default is refused too.
        lock (_gate)
            if (Matcher.Keywords.Any(k => KeywordMatcher.Hash(k) == KeywordMatcher.Hash(keyword)))
                return Fail("That keyword is already in the list.");
        try
        {
            await _server.AddKeywordAsync(token, keyword);
        }
        catch (ApiException ex)
        {
            return Fail(ex.Message);
        }
        // The sync pulls the new keyword into UserKeywords and rebuilds the matcher.
        await SyncAsync();
        lock (_gate) Activity("Keyword added");
        return Ok();
    }

    public async Task<PipeResponse> DeleteKeywordAsync(string hash)
    {
        var token = Token;
        if (token == null) return Fail("Please sign in first.");
        ServerKeyword? kw; bool premium;
        lock (_gate)
        {
            // Only user keywords are searched, so a built-in keyword's hash is not found here.
            kw = _data.UserKeywords.FirstOrDefault(k => KeywordMatcher.Hash(k.Keyword) == hash);
            // With no snapshot this counts as premium, so deletion needs approval until a sync has
            // run.
            premium = _data.Snapshot?.IsPremium ?? true;
        }
        if (kw == null) return Fail("This is one of TeltaTec's built-in keywords. It can't be deleted here.");
        if (premium) return Needs();
        try
        {
            await _server.DeleteKeywordAsync(token, kw.Id);
        }
        catch (ApiException ex)
        {
            return Fail(ex.Message);
        }
        await SyncAsync();
        lock (_gate) Activity("Keyword deleted");
        return Ok();
    }

    public async Task<PipeResponse> RequestKeywordDeletionAsync(string hash)
    {
        var token = Token;
        if (token == null) return Fail("Please sign in first.");
        ServerKeyword? kw;
        // Same lookup as DeleteKeywordAsync, but no premium check, since this only sends a
        // request.
        lock (_gate) kw = _data.UserKeywords.FirstOrDefault(k => KeywordMatcher.Hash(k.Keyword) == hash);
        if (kw == null) return Fail("This is one of TeltaTec's built-in keywords. It can't be deleted here.");
        try
        {
            await _server.RequestKeywordDeletionAsync(token, kw.Id);
        }
        catch (ApiException ex)
        {
            return Fail(ex.Message);
        }
        lock (_gate)
        {
            // Pending keyword requests are matched per keyword id, so requests for different
            // keywords stay separate.
            var dup = _data.Requests.FirstOrDefault(r => r.Group == "keyword" && r.KeywordId == kw.Id
                                                      && r.Status == RequestStatus.Pending);
            if (dup != null) dup.SendCount++;
            else _data.Requests.Add(new LocalRequest { Id = _data.NextRequestId++, Group = "keyword", KeywordId = kw.Id, Label = "Delete keyword", CreatedUtc = DateTime.UtcNow });
            Save(); Activity("Request sent to your partner: delete a keyword");
        }
        return Ok();
    }

    public async Task<PipeResponse> PartnerAsync(string action, string? email)
    {
        var token = Token;
        if (token == null) return Fail("Please sign in first.");
        try
        {
            // Only PartnerAdd calls the server directly; any other action just syncs and reports
            // the partner status.
            if (action == PipeCommands.PartnerAdd)
            {
                email = null; // the guard's own scope is always the signed-in user
                bool already; lock (_gate) already = _data.Snapshot?.HasBlockerRow ?? false;
                if (already) return Fail("A partner is already set up on your account.");
                await _server.AddPartnerAsync(token, email);
            }
            await SyncAsync();
        }
        catch (ApiException ex)
        {
            return Fail(ex.Message);
        }
        lock (_gate)
        {
            var snap = _data.Snapshot;
            // Built from the snapshot after the sync, so it reflects any enrolment just made.
            return new PipeResponse { Ok = true, Partner = new PartnerDto
                { Status = snap?.HasBlockerRow == true ? PartnerStatus.Active : PartnerStatus.None,
                  PartnerEmail = snap?.PartnerEmail } };
        }
    }

    public PipeResponse ListRequests()
    {
        // Newest first; every entry reports this machine's name as its device.
        lock (_gate)
            return new PipeResponse
            {
                Ok = true,
                Requests = _data.Requests.OrderByDescending(r => r.Id).Select(r => new ChangeRequestDto
                {
                    Id = r.Id, Setting = r.Group, Reason = r.Label, Status = r.Status,
                    CreatedUtc = r.CreatedUtc, DecidedUtc = r.DecidedUtc,
                    Device = Environment.MachineName, Count = r.SendCount
                }).ToList()
            };
    }

    public void CountBlocked()
    {
        lock (_gate)
        {
            // The yyyy-MM-dd key sorts as text in date order, so Keys.Min() below is the oldest
            // day.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            _data.BlockedByDay[today] = _data.BlockedByDay.GetValueOrDefault(today) + 1;
            // Removes one entry per call; the count is not saved here and is stored with the next
            // Save.
            if (_data.BlockedByDay.Count > 30) _data.BlockedByDay.Remove(_data.BlockedByDay.Keys.Min());
        }
    }

    /// <summary>
    /// Records the kind in the activity log and completes synchronously.
    /// </summary>
    public Task ReportTamperAsync(string kind, string detail)
    { lock (_gate) Activity("Protection repaired: " + kind); return Task.CompletedTask; }

    public List<string> ForcedExtensions()
    {
        var list = new List<string>();
        // Entries are split on '|' with empty entries dropped; a blank setting gives an empty
        // list.
        if (!string.IsNullOrWhiteSpace(Config.ExtensionForceList))
            list.AddRange(Config.ExtensionForceList.Split('|', StringSplitOptions.RemoveEmptyEntries));
        return list;
    }

    // ---- tamper locks (Guard context) ----
    public void ApplyProtectionsIfNeeded()
    {
        // The flag is cleared before the work, so a change that marks it dirty during this run
        // causes another pass.
        if (!_protectionsDirty) return;
        _protectionsDirty = false;
        var protect = UninstallProtected;   // ON = ACL-locked
        // The data folder is locked when uninstall protection is on or the account counts as
        // locked.
        bool lockData = protect || IsLocked;

        // The applied values start null, so the first pass always applies both locks; later passes
        // act only on a change.
        if (_appliedLock != protect)
        {
            SystemOps.SetServiceProtection(protect);
            SystemOps.ProtectFolder(AppContext.BaseDirectory, protect, true);
            _appliedLock = protect;
            lock (_gate) Activity(protect ? "Uninstall protection is ON" : "Uninstall protection is OFF");
        }
        if (_appliedDataLock != lockData)
        {
            // Unlike the install folder, the data folder is locked without allowing system users.
            SystemOps.ProtectFolder(Paths.DataDir, lockData, allowSystemUsers: false);
            _appliedDataLock = lockData;
        }
    }

    /// <summary>
    /// Needs sets NeedsApproval so the caller can offer to send a request to the partner.
    /// </summary>
    private static PipeResponse Ok() => new() { Ok = true };
    private static PipeResponse Fail(string m) => new() { Ok = false, Error = m };
    private static PipeResponse Needs() => new()
    { Ok = false, NeedsApproval = true,
      Error = "Premium protection is on. Send a request to your accountability partner." };
}
