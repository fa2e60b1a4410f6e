/*
 * Pins the hotkey text format. Parse and ToString round-trip, and names are normalised to a fixed
 * modifier order and casing. Keys without a name are written as VK plus hex, strings without a
 * valid key throw FormatException, and blank strings give an empty hotkey.
 */
using NorroDor.App.Win;
using Xunit;

namespace NorroDor.Tests;

public class HotkeyTests
{
    [Fact]
    public void A_hotkey_string_from_the_settings_round_trips()
    {
        var key = Hotkey.Parse("Ctrl+Alt+T");
        // 0x54 is the virtual-key code of T.
        Assert.Equal(new Hotkey(KeyModifiers.Ctrl | KeyModifiers.Alt, 0x54), key);
        Assert.Equal("Ctrl+Alt+T", key.ToString());
    }

    [Theory]
    [InlineData("shift + control+win+a", "Ctrl+Shift+Win+A")]  // any case and order, spaces
    [InlineData("Alt+F5", "Alt+F5")]
    [InlineData("F24", "F24")]
    [InlineData("Ctrl+Num7", "Ctrl+Num7")]
    [InlineData("Shift+pageup", "Shift+PageUp")]
    [InlineData("Ctrl+VK1B", "Ctrl+VK1B")]                       // any key as hex
    [InlineData("Ctrl+A+B", "Ctrl+B")]                           // the last key wins
    public void Parse_reads_what_ToString_writes(string text, string written)
    {
        var key = Hotkey.Parse(text);
        Assert.Equal(written, key.ToString());
        // The normalised text parses back to the same hotkey.
        Assert.Equal(key, Hotkey.Parse(written));
    }

    [Theory]
    [InlineData(0x74, "F5")]
    [InlineData(0x60, "Num0")]
    [InlineData(0x1B, "VK1B")]
    public void Keys_are_named_by_their_code(int vk, string name) =>
        Assert.Equal(name, new Hotkey(KeyModifiers.None, vk).ToString());

    [Theory]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+F25")]
    [InlineData("Alt+Num10")]
    [InlineData("Ctrl+Banana")]
    public void A_string_without_a_key_is_rejected(string text) =>
        Assert.Throws<FormatException>(() => Hotkey.Parse(text));

    [Theory]
    [InlineData("")]
    [InlineData("  ")]
    public void An_empty_string_is_no_hotkey(string text)
    {
        var key = Hotkey.Parse(text);
        Assert.True(key.IsEmpty);
        Assert.Equal("", key.ToString());
    }
}
