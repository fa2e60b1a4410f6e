/*
 * Tests the process-wide localizer. T and F return texts for the current language, the indexer
 * matches T, and unknown keys come back unchanged. Only exactly "en" selects English, and a
 * language change raises PropertyChanged for the indexer before LanguageChanged.
 */
using System.ComponentModel;
using NorroDor.App;
using Xunit;

namespace NorroDor.Tests;

// Loc.I is one object for the whole process: every test that sets Lang stays in this class.
public class LocTests
{
    [Fact]
    public void Texts_follow_the_language()
    {
        Loc.I.Lang = "en";
        // F fills a format: Segment with 2 and 5 gives "2 of 5".
        Assert.Equal(("Read", "2 of 5", "Read"), (Loc.T("Read"), Loc.F("Segment", 2, 5), Loc.I["Read"]));
        Loc.I.Lang = "ru";
        Assert.Equal(("Читать", "2 из 5", "Читать"), (Loc.T("Read"), Loc.F("Segment", 2, 5), Loc.I["Read"]));
    }

    [Fact]
    public void An_unknown_key_is_shown_as_it_is() => Assert.Equal("NoSuchKey", Loc.T("NoSuchKey"));

    [Theory]
    [InlineData("en", "en")]
    [InlineData("EN", "ru")]
    [InlineData("en-US", "ru")]
    [InlineData("de", "ru")]
    public void Only_en_gives_english(string value, string lang)
    {
        Loc.I.Lang = "ru";
        Loc.I.Lang = value;
        Assert.Equal(lang, Loc.I.Lang);
        // Restores Russian, so later tests start from the same language.
        Loc.I.Lang = "ru";
    }

    [Fact]
    public void A_switch_refreshes_bindings_first_then_code()
    {
        Loc.I.Lang = "ru";
        var seen = new List<string>();
        PropertyChangedEventHandler bound = (_, e) => seen.Add(e.PropertyName!);
        Action code = () => seen.Add("code:" + Loc.T("Read"));
        Loc.I.PropertyChanged += bound;
        Loc.I.LanguageChanged += code;
        try
        {
            Loc.I.Lang = "en";
            Loc.I.Lang = "en";      // the same language again: nothing to refresh
            // "Item[]" is the property name WPF indexer bindings listen for; by the time
            // LanguageChanged runs, T already returns English.
            Assert.Equal(new[] { "Item[]", "code:Read" }, seen);
        }
        finally
        {
            Loc.I.PropertyChanged -= bound;
            Loc.I.LanguageChanged -= code;
            Loc.I.Lang = "ru";
        }
    }
}
