/*
 * Tests that WordReader.Read throws its MissingException when given a .doc path in the temp
 * folder.
 */
using NorroDor.App.Win;
using Xunit;

namespace NorroDor.Tests;

public class WordReaderTests
{
    [Fact]
    public void A_word_file_without_word_installed_says_word_is_missing() =>
        Assert.Throws<WordReader.MissingException>(() => WordReader.Read(Path.Combine(Path.GetTempPath(), "letter.doc")));
}
