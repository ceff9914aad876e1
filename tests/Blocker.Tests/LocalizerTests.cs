using Blocker.App;

namespace Blocker.Tests;

/// <summary>Localizer's rule: Bangla when Lang is "bn" and the key is there, else English, else
/// the key itself. Every key has a Bangla text today, so the English fallback shows through a
/// Lang other than exactly "bn".</summary>
public class LocalizerTests
{
    [Fact]
    public void Bangla_only_for_bn_then_English_then_the_key()
    {
        var before = Localizer.Lang;
        try
        {
            Localizer.Lang = "bn";
            Assert.Equal("হোম", Localizer.Translate("nav.dash"));
            Assert.Equal("x.y", Localizer.Translate("x.y"));

            foreach (var lang in new[] { "en", "BN", "fr" })
            {
                Localizer.Lang = lang;
                Assert.Equal("Home", Localizer.Translate("nav.dash"));
                Assert.Equal("sent {0} times", Localizer.Translate("req.times"));
                Assert.Equal("x.y", Localizer.Translate("x.y"));
            }
        }
        finally { Localizer.Lang = before; }
    }
}
