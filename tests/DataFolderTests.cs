/*
 * Tests DataFolder.MigrateOldLayout, which moves files of an older layout from beside the
 * executable into the data folder. Each instance works in its own temporary folder. Old and New
 * build paths in the two layouts, and Put creates a file with its directories. The cases cover a
 * full move, leaving unmatched files alone, not overwriting what the data folder already holds,
 * and carrying on when one folder cannot move.
 */
using NorroDor.App;
using Xunit;

namespace NorroDor.Tests;

public sealed class DataFolderTests : IDisposable
{
    private readonly string _exe = Directory.CreateTempSubdirectory("norrodor-exe").FullName;
    private string Data => Path.Combine(_exe, DataFolder.Name);

    public void Dispose() => Directory.Delete(_exe, true);

    private string Old(string p) => Path.Combine(_exe, p);
    private string New(string p) => Path.Combine(Data, p);

    private void Put(string path, string text = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void The_old_layout_moves_into_the_data_folder()
    {
        // The old log's text must stay at the start of the new log, which may get lines appended
        // during the move.
        Put(Old("logs/reader.log"), "old log\n");
        Put(Old("runtime/NorroDorEngine.exe"));
        Put(Old("runtime/Lib/os.py"));
        Put(Old("app/engine.py"));
        Put(Old("app/textproc.py"));
        Put(Old("models/silero/v4_ru.pt"));
        Put(Old("models/manifest.json"));
        Put(Old("settings.json"), """{ "HotkeyRead": "F9" }""");
        Put(Old("dictionary.txt"), "# NorroDor\nGIF = jif\n");
        Put(Old("debug-selection"));

        DataFolder.MigrateOldLayout(_exe, Data);

        foreach (var p in new[] { "runtime/NorroDorEngine.exe", "runtime/Lib/os.py", "app/textproc.py",
                     "models/silero/v4_ru.pt", "models/manifest.json", "settings.json", "dictionary.txt", "debug-selection" })
        {
            Assert.True(File.Exists(New(p)), p);
            Assert.False(File.Exists(Old(p)), p);
        }
        Assert.StartsWith("old log\n", File.ReadAllText(New("logs/reader.log")));
        // After the move, only the data folder is left beside the executable.
        Assert.Equal(new[] { DataFolder.Name }, Directory.GetFileSystemEntries(_exe).Select(Path.GetFileName));
        // The moved settings file still loads.
        Assert.Equal("F9", AppSettings.Load(New("settings.json")).HotkeyRead);
    }

    [Fact]
    public void Files_of_other_programs_stay()
    {
        Put(Old("settings.json"), """{ "theme": "dark" }""");
        Put(Old("dictionary.txt"), "other = words\n");
        Put(Old("app/engine.py"));           // no textproc.py beside it
        Put(Old("runtime/python.exe"));      // no NorroDorEngine.exe
        Put(Old("logs/other.log"));

        DataFolder.MigrateOldLayout(_exe, Data);

        foreach (var p in new[] { "settings.json", "dictionary.txt", "app/engine.py", "runtime/python.exe", "logs/other.log" })
            Assert.True(File.Exists(Old(p)), p);
        // None of these files appears in the data folder.
        Assert.False(File.Exists(New("settings.json")));
        Assert.False(Directory.Exists(New("app")));
    }

    [Fact]
    public void What_the_data_folder_already_holds_is_not_overwritten()
    {
        Put(Old("runtime/NorroDorEngine.exe"), "old");
        Put(Old("settings.json"), """{ "HotkeyRead": "F1" }""");
        Put(New("runtime/NorroDorEngine.exe"), "new");
        Put(New("settings.json"), """{ "HotkeyRead": "F2" }""");

        DataFolder.MigrateOldLayout(_exe, Data);

        // The old copy stays in place when the target already exists.
        Assert.Equal("old", File.ReadAllText(Old("runtime/NorroDorEngine.exe")));
        Assert.Equal("new", File.ReadAllText(New("runtime/NorroDorEngine.exe")));
        Assert.Equal("F2", AppSettings.Load(New("settings.json")).HotkeyRead);
        Assert.True(File.Exists(Old("settings.json")));
        // The skip is written to the data folder's log.
        Assert.Contains("already exists", File.ReadAllText(New("logs/reader.log")));
    }

    [Fact]
    public void A_folder_that_cannot_move_does_not_stop_the_rest()
    {
        Put(Old("runtime/NorroDorEngine.exe"));
        Put(New("runtime"));                 // a file in the way: the folder's move fails
        Put(Old("settings.json"), """{ "HotkeyRead": "F9" }""");

        DataFolder.MigrateOldLayout(_exe, Data);

        // The runtime stays where it was, yet settings.json still moves.
        Assert.True(File.Exists(Old("runtime/NorroDorEngine.exe")));
        Assert.Equal("F9", AppSettings.Load(New("settings.json")).HotkeyRead);
    }
}
