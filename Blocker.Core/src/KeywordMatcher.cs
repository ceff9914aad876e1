using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Blocker.Core;

/// <summary>
/// Keyword matcher for text, file, process and URL checks.
///
/// Matching rules:
///   * Lowercase, fold leetspeak digits/symbols (0->o 1->i 3->e 4->a 5->s 7->t @->a $->s !->i |->i),
///     apply compatibility normalization (FormKC), and treat any separator run as a space.
///   * A short keyword (&lt; 5 letters, after collapsing) must match whole words.
///   * A longer keyword matches inside the text with spaces removed. It does not match
///     when it only occurs inside longer common words, or only across ordinary words
///     joined together.
///   * Keywords of 8+ letters also match with one edit (two for 11+ letters), see
///     <see cref="FindMatchFuzzy"/>.
/// </summary>
public sealed class KeywordMatcher
{
    /// <summary>
    /// Applied after lowercasing, so only digits and symbols need entries. Mapping '1' and '|' both
    /// to 'i' makes "p1rn" and "p|rn" fold alike.
    /// </summary>
    private static readonly Dictionary<char, char> Leet = new()
    {
        ['0'] = 'o', ['1'] = 'i', ['3'] = 'e', ['4'] = 'a', ['5'] = 's', ['7'] = 't',
        ['@'] = 'a', ['$'] = 's', ['!'] = 'i', ['|'] = 'i'
    };

    /// <summary>
    /// Every one of these, like whitespace, becomes a single space when spaces are kept and is
    /// dropped otherwise, so "s.e.x" and "s-e-x" normalize alike.
    /// </summary>
    private const string Separators = ".-_*,+/\\~`'\"?=&#:;()[]{}<>%";

    /// <summary>
    /// Compact is the collapsed text with spaces removed, Spaced is the collapsed text with single
    /// spaces, and Raw is the text without collapsing repeated letters, which RunsFit needs.
    /// </summary>
    private readonly List<(string Original, string Compact, string Spaced, string Raw)> _items = new();
    /// <summary>
    /// Holds the Hash of every stored keyword so that Add can reject duplicates. It must stay in
    /// step with _items, which is why Remove updates both.
    /// </summary>
    private readonly HashSet<string> _hashes = new();

    public int Count => _items.Count;

    /// The general list minus keywords that are also ordinary words (see
    /// <see cref="EverydayWords"/>).
    public static IEnumerable<string> WithoutEverydayWords(IEnumerable<string> general) =>
        general.Where(k => !EverydayWords.Contains(Normalize(k, false, false)));

    /// Extra keyword variants: misspelled and spaced forms of adult site names and phrases.
    public static readonly string[] ExtraKeywords =
    {
        "pohub",
        "po hub",
        "porhub",
        "pronhub",
        "pornhb",
        "pornub",
        "p0rnhub",
        "phub",
        "porn hub",
        "pornhup",
        "pornhubb",
        "xvidoes",
        "xvdeos",
        "xvideo",
        "x videos",
        "xvidios",
        "xnxx",
        "xnx",
        "xhmaster",
        "xhamstr",
        "xhamster",
        "x hamster",
        "xmaster",
        "redtub",
        "red tube",
        "youporn",
        "yuporn",
        "spankbng",
        "spankbang",
        "brazers",
        "brazzers",
        "chaturbte",
        "onlyfan",
        "only fans",
        "stripchat",
        "bokep",
        "bokeb",
        "nangi",
        "chodachudi",
        "sexvideo",
        "sex vdo",
        "sexy video",
        "adult video",
        "adult videos",
        "adult movie",
        "adult movies",
        "adult film",
        "adult site",
        "adult sites",
        "adult content",
        "adult chat",
        "adult cam",
        "adult tube",
        "adult xxx",
        "18+ video",
        "adultfriendfinder",
        "adultwork",
        "adult empire",
        "adult friend",
        "adults only",
        "amateur sex",
        "amateur porn",
        "escort girl",
        "escort girls",
        "escort service",
        "call girl",
        "call girls",
        "nude video",
        "nudes",
        "hentai",
        "rule34",
        "terabox",
        "tera box",
        "terabxo",
        "terashort",
        "tera short",
        "terasharelink",
        "teraboxlink",
        "1024tera",
        "1024 tera"
    };

    /// Keywords that are also ordinary words in everyday text.
    public static readonly HashSet<string> EverydayWords =
        new(StringComparer.Ordinal)
        {
            "adult",
            "adults",
            "amateur",
            "amateurs",
            "breast",
            "breasts",
            "cum",
            "dick",
            "dicks",
            "suck",
            "sucks",
            "escort",
            "escorts",
            "kitty",
            "sticky",
            "shaft",
            "dominant",
            "intimate",
            "explicit",
            "prone",
            "seks",
            "jerome",
            "revealing",
            "taboo",
            "unrated",
            "sensual",
            "xvid",
            "mature",
            "teen",
            "teens",
            "girl",
            "girls",
            "babe",
            "hot",
            "wet",
            "strip",
            "toy",
            "toys",
            "virgin",
            "kiss",
            "love",
            "date",
            "dating",
            "model",
            "models",
            "massage",
            "অশ্লীল",
            "অশ্লীলতা",
            "boudi",
            "bhabi",
            "bhabhi",
            "bhabiji",
            "hardcore",
            "cummin",
            "kameen",
            "বৌদি",
            "বউদি",
            "ভাবি",
            "ভাবী"
        };

    /// <summary>
    /// If the resource is absent, the set is empty and no last word is treated as a common prefix.
    /// Entries are stored exactly as read, without Normalize.
    /// </summary>
    private static readonly Lazy<HashSet<string>> CommonPrefixes = new(() =>
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        using Stream? stream = typeof(KeywordMatcher).Assembly.GetManifestResourceStream("common-prefixes.txt");
        if (stream == null) return set;
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
            if (line.Length > 0) set.Add(line);
        return set;
    });

    /// <summary>
    /// Entries are normalized (no spaces, repeats collapsed) so they compare directly with tokens
    /// from Normalize. A missing resource leaves the set empty.
    /// </summary>
    private static readonly Lazy<HashSet<string>> CommonWords = new(() =>
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        using Stream? stream = typeof(KeywordMatcher).Assembly.GetManifestResourceStream("common-words.txt");
        if (stream == null) return set;
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
            if (line.Length > 0) set.Add(Normalize(line, false, true));
        return set;
    });

    public KeywordMatcher(IEnumerable<string> keywords)
    {
        foreach (string keyword in keywords)
            Add(keyword);
    }

    /// <summary>
    /// The length check uses the uncollapsed form, so "aa" is accepted even though it collapses to
    /// "a". That is why FindMatch has a branch for compact keywords shorter than 2. Returns false
    /// for too short or already present.
    /// </summary>
    public bool Add(string keyword)
    {
        string spaced = Normalize(keyword, keepSpaces: true);
        string compact = spaced.Replace(" ", "");
        if (Normalize(keyword, false, collapse: false).Length < 2) return false;
        // The hash is taken over the collapsed, space-free form, so "pornhubb" after "pornhub"
        // counts as a duplicate and is rejected.
        string hash = Hash(keyword);
        if (!_hashes.Add(hash)) return false;
        _items.Add((keyword, compact, spaced, Normalize(keyword, false, collapse: false)));
        return true;
    }

    public bool Remove(string keywordHash)
    {
        // Recomputes each stored keyword's hash and removes only the first item whose hash
        // matches.
        int index = _items.FindIndex(x => Hash(x.Original) == keywordHash);
        if (index < 0) return false;
        _items.RemoveAt(index);
        _hashes.Remove(keywordHash);
        return true;
    }

    public IReadOnlyList<string> Keywords => _items.Select(x => x.Original).ToList();

    public string? FindMatch(string text) => FindMatch(text, false);

    /// <summary>
    /// Returns the original form of the first stored keyword that matches, in insertion order, or
    /// null.
    /// </summary>
    public string? FindMatch(string text, bool stillTyping)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // While the user is still typing, the last word may still grow into another word.
        bool lastToken = stillTyping && IsWordChar(text[^1]);
        string spaced = Normalize(text, keepSpaces: true);
        string compact = spaced.Replace(" ", "");
        string padded = $" {spaced} ";
        // Variants with single-letter runs joined, so "p o r n" can also be read as "porn".
        string[] paddedVariants = JoinedVariants(spaced);
        string paddedRaw = $" {Normalize(text, true, collapse: false)} ";
        string[] paddedRawVariants = JoinedVariants(paddedRaw.Trim());
        // forms without the trailing space: the last (unfinished) word can't complete a match
        string paddedSpaced = padded.TrimEnd(' ');
        string[] paddedSpacedVariants = paddedVariants.Select(v => v.TrimEnd(' ')).ToArray();
        string paddedRawSpaced = paddedRaw.TrimEnd(' ');
        string[] paddedRawSpacedVariants = paddedRawVariants.Select(v => v.TrimEnd(' ')).ToArray();
        string? textRaw = null;
        string[]? words = null;
        foreach ((string original, string kCompact, string kSpaced, string kRaw) in _items)
        {
            // Keywords of 5 or more letters are searched inside the space-free text. Shorter ones
            // must match whole words, further down.
            if (kCompact.Length >= 5)
            {
                if (!compact.Contains(kCompact, StringComparison.Ordinal)) continue;
                // A keyword that only occurs inside longer common words is not a match.
                words ??= padded.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                bool anyToken = false, containerSafe = true;
                foreach (string token in words)
                    if (token.Contains(kCompact, StringComparison.Ordinal))
                    {
                        anyToken = true;
                        // A token exactly equal to the keyword, or any token that isn't a common
                        // word, makes the occurrence count.
                        if (token.Length == kCompact.Length || !CommonWords.Value.Contains(token)) { containerSafe = false; break; }
                    }
                if (anyToken && containerSafe) continue;
                // a single-word keyword formed only by joining ordinary words is not a match
                bool keySeparator = kSpaced.Contains(' ');
                if (!anyToken && !keySeparator && OnlyOrdinaryWords(padded, kCompact)) continue;
                textRaw ??= Normalize(text, false, collapse: false);
                // The keyword's letter runs must appear in the raw text. Its outer runs may be
                // stretched freely, while inner runs may only be stretched to 3 or more letters.
                if (!RunsFit(textRaw, kRaw, tight: true, edgesFree: true)) continue;
                return original;
            }
            // A keyword whose last word is a common prefix (or not Latin) doesn't match
            // the word still being typed.
            string lastWord = kSpaced[(kSpaced.LastIndexOf(' ') + 1)..];
            bool useLast = lastToken && (CommonPrefixes.Value.Contains(lastWord)
                || lastWord.Any(ch => ch >= 0x250));
            string pad = useLast ? paddedSpaced : padded;
            string[] padVariants = useLast ? paddedSpacedVariants : paddedVariants;
            string pRaw = useLast ? paddedRawSpaced : paddedRaw;
            string[] pRawVariants = useLast ? paddedRawSpacedVariants : paddedRawVariants;
            // A compact form shorter than 2 comes only from a collapsed keyword like "aa", so the
            // uncollapsed raw forms are compared instead.
            bool direct = kCompact.Length < 2
                ? pRaw.Contains($" {kRaw} ", StringComparison.Ordinal)
                    || pRawVariants.Any(v => v.Contains($" {kRaw} ", StringComparison.Ordinal))
                : pad.Contains($" {kSpaced} ", StringComparison.Ordinal)
                    || padVariants.Any(v => v.Contains($" {kSpaced} ", StringComparison.Ordinal));
            if (direct)
            {
                // Phrase keywords match directly; single words also need their letter runs to fit.
                if (kSpaced.Contains(' ')
                    || RunsFit(paddedRaw, kRaw, tight: true)
                    || paddedRawVariants.Any(v => RunsFit(v, kRaw, tight: true)))
                    return original;
            }
        }
        return null;
    }

    /// <summary>
    /// Combining marks count as word characters so that scripts such as Bengali are not treated as
    /// ending a word at a vowel sign.
    /// </summary>
    public static bool IsWordChar(char c)
    {
        bool wordChar = char.IsLetterOrDigit(c);
        if (!wordChar)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
            wordChar = category == UnicodeCategory.NonSpacingMark
                || category == UnicodeCategory.SpacingCombiningMark;
        }
        return wordChar;
    }

    /// <summary>
    /// Like <see cref="FindMatch(string)"/>, but keywords of 8+ letters also match with one
    /// edit (two for 11+ letters). A fuzzy match must start and end on word boundaries and
    /// must not consist only of ordinary words; phrase keywords with a word shorter than
    /// 5 letters are not fuzzed.
    /// </summary>
    public string? FindMatchFuzzy(string text)
    {
        // The exact search runs first. Fuzzy search is reached only when it finds nothing.
        string? exact = FindMatch(text);
        if (exact != null || string.IsNullOrWhiteSpace(text)) return exact;
        // Per fused character: does a word start there, does one end there, and is its
        // word an ordinary word.
        string normalized = Normalize(text, keepSpaces: true);
        var fused = new StringBuilder(normalized.Length);
        var starts = new List<bool>(normalized.Length);
        var ends = new List<bool>(normalized.Length);
        for (int i = 0; i < normalized.Length; i++)
        {
            // The three lists are built per non-space character, so indexes into hay line up with
            // starts and ends.
            if (normalized[i] == ' ') continue;
            fused.Append(normalized[i]);
            starts.Add(i == 0 || normalized[i - 1] == ' ');
            ends.Add(i == normalized.Length - 1 || normalized[i + 1] == ' ');
        }
        string hay = fused.ToString();
        var ordinary = new List<bool>(hay.Length);
        foreach (string word in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            bool common = IsOrdinaryToken(word);
            // Each character of a word gets that word's ordinary flag. Words are split from the
            // same normalized text, so this list has the same length as hay.
            for (int c = 0; c < word.Length; c++) ordinary.Add(common);
        }
        foreach ((string original, string compact, string spaced, _) in _items)
        {
            if (compact.Length < 8)
                continue;
            // Short words inside a phrase would let one edit turn into a different word, so such
            // phrases are skipped.
            if (spaced.Contains(' ') && spaced.Split(' ').Any(w => w.Length < 5))
                continue;
            // Up to 10 letters allows 1 edit, and 11 or more allows 2. For example,
            // "adultfriendfinder" (17) allows 2.
            int tol = compact.Length >= 11 ? 2 : 1;
            if (FuzzyContains(hay, compact, tol, starts, ends, ordinary))
                return original;
        }
        return null;
    }

    /// <summary>
    /// Windows from k-tol to k+tol letters long are tried, so missing, changed and extra letters
    /// all count as edits.
    /// </summary>
    private static bool FuzzyContains(string text, string kw, int tol, List<bool> starts, List<bool> ends,
        List<bool> ordinary)
    {
        int k = kw.Length;
        for (int i = 0; i < text.Length; i++)
        {
            // The first letter must match exactly and a word must start there.
            if (text[i] != kw[0] || !starts[i]) continue;
            for (int e = k - tol; e <= k + tol; e++)
            {
                if (i + e > text.Length) break;
                // first and last letters must match; with two edits, also the second
                // or the second-to-last letter
                if (text[i + e - 1] != kw[^1] || !ends[i + e - 1]) continue;
                if (tol == 2 && text[i + 1] != kw[1] && text[i + e - 2] != kw[^2]) continue;
                if (EditDistance(text.AsSpan(i, e), kw) > tol) continue;
                // Guards against indexing past the ordinary list before it is read.
                bool allOrdinary = ordinary.Count >= i + e;
                for (int c = i; allOrdinary && c < i + e; c++) allOrdinary = ordinary[c];
                // A window made up only of ordinary words is skipped, and the search goes on.
                if (!allOrdinary) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Edit distance where an insertion, a deletion, a substitution or a swap of two adjacent
    /// letters each cost 1. For example, "xvidoes" against "xvideos" gives 1.
    /// </summary>
    private static int EditDistance(ReadOnlySpan<char> a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                // adjacent transposition counts as one edit
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        }
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Takes the first 16 hex characters, which are the first 8 bytes of SHA-256 over the
    /// collapsed, space-free text, and lowercases them. Settings relies on this length.
    /// </summary>
    public static string Hash(string keyword)
    {
        string normal = Normalize(keyword, keepSpaces: false);
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normal));
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Joins each run of two or more single-letter words into one word, keeping up to
    /// <paramref name="skip"/> leading letters of the run as separate words.
    /// </summary>
    private static string JoinSingles(string spaced, int skip = 0)
    {
        // For example, with "p o r n hub", skip 0 gives "porn hub" and skip 1 gives "p orn hub". A
        // run keeps at least 2 letters joined, so a run of 2 is always fully joined.
        string[] words = spaced.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();
        int i = 0;
        while (i < words.Length)
        {
            int j = i;
            while (j < words.Length && words[j].Length == 1) j++;
            if (j - i >= 2)
            {
                int keep = Math.Min(skip, j - i - 2);
                for (int k = i; k < i + keep; k++)
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(words[k]);
                }
                if (sb.Length > 0) sb.Append(' ');
                for (int k = i + keep; k < j; k++) sb.Append(words[k]);
                i = j;
            }
            else
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(words[i]);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// One padded join variant per number of kept leading letters (0-2).
    /// </summary>
    private static string[] JoinedVariants(string spaced)
    {
        return new[] { " " + JoinSingles(spaced, 0) + " ", " " + JoinSingles(spaced, 1) + " ", " " + JoinSingles(spaced, 2) + " " };
    }

    // A UTF-16 surrogate without its partner is replaced with a space.
    private static string DropLoneSurrogates(string s)
    {
        // The builder is created only when a replacement is needed. Otherwise the input string is
        // returned as it is.
        StringBuilder? sb = null;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsHighSurrogate(c) ? i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1])
                 : char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(s[i - 1])))
            {
                sb ??= new StringBuilder(s);
                sb[i] = ' ';
            }
        }
        return sb?.ToString() ?? s;
    }

    public static string Normalize(string input, bool keepSpaces, bool collapse = true)
    {
        var sb = new StringBuilder(input.Length);
        char previous = '\0';
        // Lone surrogates are removed first because string.Normalize throws on invalid UTF-16.
        string folded = DropLoneSurrogates(input).Normalize(NormalizationForm.FormKC);
        for (int i = 0; i < folded.Length; i++)
        {
            char c = char.ToLowerInvariant(folded[i]);
            if (Leet.TryGetValue(c, out char leet)) c = leet;
            bool isSeparator = char.IsWhiteSpace(c) || Separators.Contains(c);
            if (isSeparator)
            {
                // Leading separators and repeated separators add no space. Trim then removes a
                // trailing one.
                if (keepSpaces && previous != ' ' && sb.Length > 0)
                {
                    sb.Append(' ');
                    previous = ' ';
                }
            }
            else
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                // letters, digits and combining marks are kept; anything else is dropped
                if (char.IsLetterOrDigit(c)
                    || category == UnicodeCategory.NonSpacingMark
                    || category == UnicodeCategory.SpacingCombiningMark)
                {
                    // Only characters below 0x250 are collapsed, so doubled letters in other
                    // scripts are kept.
                    if (collapse && c == previous && c < 0x250) continue; // collapse buuuyy
                    sb.Append(c);
                    previous = c;
                }
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Whether a token is an ordinary word: a common word, a common prefix, or a
    /// compound of two such parts. Tokens with digits or non-Latin letters never are;
    /// of single letters only "a" and "i" are.
    /// </summary>
    private static bool IsOrdinaryToken(string t)
    {
        if (t.Length == 0) return false;
        foreach (char c in t)
            if (c >= 0x250 || char.IsDigit(c)) return false;
        // Other single letters count as not ordinary, so spelling a word out letter by letter
        // doesn't make it ordinary.
        if (t.Length == 1) return t == "a" || t == "i"; // lone letters: evasion fragments ("s.ex")
        if (OrdinaryWord(t)) return true;
        // compounds written solid ("northeast"): both parts ordinary
        if (t.Length >= 7)
            for (int c = 3; c <= t.Length - 3; c++)
                if (OrdinaryWord(t[..c]) && OrdinaryWord(t[c..])) return true;
        return false;
    }

    /// A common word (5+ letters) or a common prefix (3-4 letters).
    private static bool OrdinaryWord(string t) =>
        t.Length > 4 ? CommonWords.Value.Contains(t)
        : t.Length >= 3 && CommonPrefixes.Value.Contains(t);

    /// <summary>
    /// Whether the keyword occurs in the words joined together and no occurrence that
    /// starts and ends on word boundaries covers a word that isn't ordinary.
    /// </summary>
    private static bool OnlyOrdinaryWords(string padded, string kCompact)
    {
        // For every occurrence in the joined words, including overlapping ones, checks whether it
        // covers whole tokens and includes a token that isn't ordinary. Such an occurrence counts
        // as a real match.
        string[] words = padded.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string compacted = string.Concat(words);
        bool matched = false;
        int from = 0;
        while (true)
        {
            int at = compacted.IndexOf(kCompact, from, StringComparison.Ordinal);
            if (at < 0) break;
            matched = true;
            from = at;
            int end = at + kCompact.Length;
            int pos = 0;
            bool firstTouched = false, lastTouched = false, allOrdinary = true;
            foreach (string token in words)
            {
                int t0 = pos, t1 = pos + token.Length;
                pos = t1;
                if (t0 == at) firstTouched = true;
                if (t1 == end) lastTouched = true;
                if (t1 > at && t0 < end && !IsOrdinaryToken(token)) allOrdinary = false;
            }
            if (firstTouched && lastTouched && !allOrdinary) return false;
            // Moves forward one character from the last hit, so overlapping occurrences are also
            // checked.
            from++;
        }
        return matched;
    }

    /// <summary>Text contains the keyword's letter runs in order, each run at least as
    /// long as the keyword's. With <paramref name="tight"/>, a lengthened run is rejected
    /// unless some lengthened run has 3+ letters. When <paramref name="edgesFree"/>, the
    /// keyword's first and last runs may be longer without that check.</summary>
    private static bool RunsFit(string text, string kw, bool tight = false, bool edgesFree = false)
    {
        // The keyword is split into runs of the same character. For example, "sexx" gives s1, e1,
        // x2.
        var kwRuns = new List<(char c, int n)>();
        foreach (char ch in kw)
            if (kwRuns.Count > 0 && kwRuns[^1].c == ch) kwRuns[^1] = (ch, kwRuns[^1].n + 1);
            else kwRuns.Add((ch, 1));
        var textRuns = new List<(char c, int n)>();
        foreach (char ch in text)
            if (textRuns.Count > 0 && textRuns[^1].c == ch) textRuns[^1] = (ch, textRuns[^1].n + 1);
            else textRuns.Add((ch, 1));
        for (int start = 0; start + kwRuns.Count <= textRuns.Count; start++)
        {
            bool ok = true, stretched = false, stretchedToThree = false;
            for (int i = 0; ok && i < kwRuns.Count; i++)
            {
                ok = textRuns[start + i].c == kwRuns[i].c && textRuns[start + i].n >= kwRuns[i].n;
                if (textRuns[start + i].n > kwRuns[i].n)
                {
                    if (textRuns[start + i].n >= 3) stretchedToThree = true;
                    if (!edgesFree || (i != 0 && i != kwRuns.Count - 1)) stretched = true;
                }
            }
            // For kw "sex" without edgesFree, "sexx" is rejected because the x run grew only to 2,
            // while "sexxx" is accepted because it grew to 3.
            if (ok && tight && stretched && !stretchedToThree) ok = false;
            if (ok) return true;
        }
        return false;
    }
}
