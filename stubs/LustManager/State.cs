using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LustManager;

/// <summary>seed.json: accounts, the shared default keyword list and the stand-in's fixed answers.</summary>
public sealed record Seed(string Version, string DefaultPartnerEmail, DefaultKeywords DefaultKeywords, List<SeedAccount> Accounts)
{
    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("Empty seed file: " + path);
}

public sealed record DefaultKeywords(string Version, List<string> Keywords);

/// <summary>One seeded account; BlockerRow seeds the row with all flags on and PartnerEmail as partner.</summary>
public sealed record SeedAccount(string Email, string Password, string Name, string Surname, bool Premium,
                                 int? PackageId, bool BlockerRow = false, string? PartnerEmail = null);

public sealed class Account
{
    public long Id { get; init; }
    public required SeedAccount Seed { get; init; }
    /// <summary>The blocker row: null until AddPartner.</summary>
    public BlockerRow? Row { get; set; }
    public List<Keyword> Keywords { get; } = [];
}

public sealed class BlockerRow(string partner)
{
    public string Partner { get; } = partner;
    /// <summary>Keyed by LustServer's group names: uninstall, shortform, accessibility.</summary>
    public Dictionary<string, bool> Flags { get; } = new() { ["uninstall"] = true, ["shortform"] = true, ["accessibility"] = true };
}

public sealed class Keyword(int id, string text)
{
    public int Id { get; } = id;
    public string Text { get; set; } = text;
}

/// <summary>A request for the partner: Group is a flag group (asks to turn it off) or "keyword" (asks to delete KeywordId).</summary>
public sealed class PartnerRequest
{
    public int Id { get; init; }
    public required Account Account { get; init; }
    public required string Group { get; init; }
    public int? KeywordId { get; init; }
    public string? Keyword { get; init; }
    public string Status { get; set; } = "pending";
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;

    public object Dto() => new
    {
        id = Id, email = Account.Seed.Email, group = Group, keywordId = KeywordId,
        keyword = Keyword, status = Status, createdUtc = CreatedUtc,
    };
}

/// <summary>All state of one stand-in instance, in memory. Callers hold <see cref="Gate"/> while they read or change it.</summary>
public sealed class StandInState
{
    public object Gate { get; } = new();
    public Seed Seed { get; }
    public List<Account> Accounts { get; }
    public List<PartnerRequest> Requests { get; } = [];
    private readonly Dictionary<string, (Account Account, long Exp)> tokens = [];
    private int nextKeywordId = 1, nextRequestId = 1;

    public StandInState(Seed seed)
    {
        Seed = seed;
        Accounts = seed.Accounts.Select((s, i) => new Account
        {
            Id = i + 1,
            Seed = s,
            Row = s.BlockerRow ? new BlockerRow(s.PartnerEmail ?? seed.DefaultPartnerEmail) : null,
        }).ToList();
    }

    public Account? FindByEmail(string? email) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Seed.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A token shaped like the website's session cookie: three base64url parts, the middle one JSON
    /// with exp. Nothing is signed; the third part is random and the token map is the only check.
    /// </summary>
    public string IssueToken(Account a, TimeSpan life)
    {
        var exp = DateTimeOffset.UtcNow.Add(life).ToUnixTimeSeconds();
        static string B64(byte[] b) => Base64Url.EncodeToString(b);
        var token = B64(Encoding.UTF8.GetBytes("""{"alg":"none","typ":"JWT"}""")) + "."
                  + B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = a.Id.ToString(), email = a.Seed.Email, exp })) + "."
                  + B64(RandomNumberGenerator.GetBytes(32));
        tokens[token] = (a, exp);
        return token;
    }

    /// <summary>The account of a known, unexpired token.</summary>
    public Account? FindByToken(string token) =>
        tokens.TryGetValue(token, out var t) && t.Exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? t.Account : null;

    public Keyword AddKeyword(Account a, string text)
    {
        var k = new Keyword(nextKeywordId++, text);
        a.Keywords.Add(k);
        return k;
    }

    public void DeleteKeyword(Account a, Keyword k)
    {
        a.Keywords.Remove(k);
        // A deletion request for a keyword that is gone has nothing left to decide.
        Requests.RemoveAll(r => r.Account == a && r.KeywordId == k.Id && r.Status == "pending");
    }

    /// <summary>Adds a pending request unless the same one is already pending.</summary>
    public PartnerRequest Request(Account a, string group, Keyword? keyword = null)
    {
        var r = Requests.FirstOrDefault(r => r.Account == a && r.Group == group && r.KeywordId == keyword?.Id && r.Status == "pending");
        if (r == null) Requests.Add(r = new PartnerRequest { Id = nextRequestId++, Account = a, Group = group, KeywordId = keyword?.Id, Keyword = keyword?.Text });
        return r;
    }
}
