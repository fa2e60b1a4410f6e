/*
 * Checks AppSettings against a temporary folder that each test instance creates and deletes. The
 * tests cover a save and reload round trip, defaults for a missing or unreadable file, and filling
 * in voices absent from an older file without replacing the user's.
 */
using NorroDor.App;
using Xunit;

namespace NorroDor.Tests;

public sealed class AppSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norrodor-settings").FullName;
    private string Path => System.IO.Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Settings_are_kept_across_a_restart()
    {
        var s = new AppSettings { Language = "en", Engine = "xtts", Speed = 1.5, HotkeyRead = "Ctrl+F9", Text = "Привет" };
        s.SetVoice("xtts", "ru", "Mine");
        s.Save(Path);

        var loaded = AppSettings.Load(Path);

        Assert.Equal(("en", "xtts", 1.5, "Ctrl+F9", "Привет"),
            (loaded.Language, loaded.Engine, loaded.Speed, loaded.HotkeyRead, loaded.Text));
        Assert.Equal("Mine", loaded.Voice("xtts", "ru"));
        // Save leaves no .tmp file behind.
        Assert.False(File.Exists(Path + ".tmp"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void A_missing_or_broken_file_gives_the_defaults(string? content)
    {
        // The null case writes nothing, so Load finds no file.
        if (content != null) File.WriteAllText(Path, content);

        var s = AppSettings.Load(Path);

        Assert.Equal(("ru", "silero", 1.0, ""), (s.Language, s.Engine, s.Speed, s.HotkeyRead));
        Assert.Equal("xenia", s.Voice("silero", "ru"));
    }

    [Fact]
    public void An_old_file_gets_the_missing_voices_and_keeps_the_users()
    {
        File.WriteAllText(Path, """{ "HotkeyRead": "F9", "Voices": { "silero": { "ru": "baya", "en": "" } } }""");

        var s = AppSettings.Load(Path);

        Assert.Equal("baya", s.Voice("silero", "ru"));
        // An empty voice is replaced by the default en_0.
        Assert.Equal("en_0", s.Voice("silero", "en"));
        // An engine absent from the file gets its default voices.
        Assert.Equal("Ana Florence", s.Voice("xtts", "en"));
        Assert.Equal("F9", s.HotkeyRead);
    }
}
