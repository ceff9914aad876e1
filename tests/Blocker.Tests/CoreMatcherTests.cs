using Blocker.Core;

namespace Blocker.Tests;

public class CoreMatcherTests
{
    [Fact]
    public void FindMatch_ReturnsOriginalFormOfTheFirstMatchingKeyword()
    {
        var m = new KeywordMatcher(new[] { "hentai", "P0rn Hub", "porn" });
        Assert.Equal("P0rn Hub", m.FindMatch("visit PORNHUB.com today"));
        Assert.Null(m.FindMatch("a quiet afternoon"));
    }

    [Theory]
    // a short keyword (< 5 letters) matches whole words only
    [InlineData("sex", "free sex now", false, true)]
    [InlineData("sex", "sussex", false, false)]
    [InlineData("sex", "sexy", false, false)]
    [InlineData("porn", "popcorn", false, false)]
    // leetspeak, case, full-width letters and separators
    [InlineData("porn", "P0RN", false, true)]
    [InlineData("sex", "$3XXX", false, true)]
    [InlineData("porn", "ｐｏｒｎ", false, true)]
    [InlineData("hentai", "h-e_n.t*a/i", false, true)]
    // spaced single letters are joined, also after a leading lone letter
    [InlineData("porn", "p o r n", false, true)]
    [InlineData("porn", "a p o r n", false, true)]
    [InlineData("pornhub", "p.o.r.n.h.u.b", false, true)]
    // a longer keyword matches inside words, but not only inside a longer common word
    [InlineData("hentai", "hentaivideos", false, true)]
    [InlineData("erotic", "neurotic", false, false)]
    [InlineData("rapist", "therapists", false, false)]
    [InlineData("erotic", "neurotic erotic", false, true)]
    // a single-word keyword is not made of ordinary words joined, nor of a word's start
    [InlineData("expertsexchange", "experts exchange", false, false)]
    [InlineData("expertsexchange", "expertsexchange", false, true)]
    [InlineData("sexcam", "sex camera", false, false)]
    [InlineData("sexcam", "free sex cam", false, true)]
    // still typing: a keyword ending in a common prefix waits for the word to end
    [InlineData("anal", "anal", true, false)]
    [InlineData("anal", "anal ", true, true)]
    [InlineData("anal", "anal", false, true)]
    [InlineData("porn", "porn", true, true)]
    public void FindMatch_FollowsTheMatchingRules(string keyword, string text, bool stillTyping, bool matches)
    {
        var m = new KeywordMatcher(new[] { keyword });
        Assert.Equal(matches ? keyword : null, m.FindMatch(text, stillTyping));
    }

    [Theory]
    // 8+ letters allow one edit, 11+ two
    [InlineData("spankbang", "spankbng", true)]
    [InlineData("chodachudi", "chdacudi", false)]
    [InlineData("teraboxlink", "terbxlink", true)]
    [InlineData("teraboxlink", "trbxlink", false)]
    [InlineData("xvideos", "xvidoes", false)]
    // an extra letter is one edit; first and last letters exact; whole words
    [InlineData("xhamster", "xhamsxter", true)]
    [InlineData("stripchat", "stripchta", false)]
    [InlineData("xhamster", "the xhamstr site", true)]
    [InlineData("xhamster", "myxhamstr", false)]
    // not made of ordinary words only
    [InlineData("wifelover", "wife over", false)]
    [InlineData("wifelover", "wife lovr", true)]
    // a phrase with a word under 5 letters is not fuzzed
    [InlineData("amateur porn", "amateur pron", false)]
    [InlineData("amateurporn", "amateur pron", true)]
    public void FindMatchFuzzy_AllowsFewEditsOnLongKeywords(string keyword, string text, bool matches)
    {
        var m = new KeywordMatcher(new[] { keyword });
        Assert.Equal(matches ? keyword : null, m.FindMatchFuzzy(text));
    }

    [Fact]
    public void Add_RefusesADuplicateByHashAndTooShortKeywords()
    {
        var m = new KeywordMatcher(new[] { "pornhub" });
        Assert.False(m.Add("P0RN HUB"));
        Assert.False(m.Add("pornhubb"));
        Assert.False(m.Add("a"));
        Assert.True(m.Add("hentai"));
        Assert.Equal(new[] { "pornhub", "hentai" }, m.Keywords);
    }

    [Fact]
    public void Remove_ByHashDropsTheKeywordAndFreesItsHash()
    {
        var m = new KeywordMatcher(new[] { "pornhub", "hentai" });
        Assert.True(m.Remove(KeywordMatcher.Hash("Porn Hub")));
        Assert.Null(m.FindMatch("pornhub"));
        Assert.Equal("hentai", m.FindMatch("hentai"));
        Assert.False(m.Remove(KeywordMatcher.Hash("pornhub")));
        Assert.True(m.Add("pornhub"));
    }

    [Fact]
    public void WithoutEverydayWords_DropsOrdinaryWordsInAnyCase()
    {
        string[] general = { "porn", "Adult", "TEENS", "hot", "hotsex", "escort girl" };
        Assert.Equal(new[] { "porn", "hotsex", "escort girl" }, KeywordMatcher.WithoutEverydayWords(general));
    }
}
