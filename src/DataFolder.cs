using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace NorroDor.App;

/// <summary>
/// Программа хранит всё в одной папке «NorroDor Data» рядом с собой:
/// логи, модели голосов, конфиг и сам портативный Python с голосовым процессом.
/// Раньше эти файлы лежали прямо в каталоге программы. На старте переносим их
/// в единую раскладку.
/// </summary>
public static class DataFolder
{
    public const string Name = "NorroDor Data";

    /// <summary>Перенести файлы старой раскладки в <paramref name="dataDir"/>. Ничего не удаляет чужого.</summary>
    public static void MigrateOldLayout(string exeDir, string dataDir)
    {
        // move + retry: папку может ещё держать другой процесс
        void MoveDir(string from, string to)
        {
            // An existing target is never merged or overwritten; the old folder stays where it is.
            if (Directory.Exists(to))
            {
                LogEarly(dataDir, $"migrate: {to} already exists, {from} left as is");
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // Up to 6 attempts with 500 ms pauses (about 2.5 s); after the sixth failure the folder
            // stays where it is and the rest is still moved.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    Directory.Move(from, to);
                    LogEarly(dataDir, "migrate: " + from + " -> " + to);
                    return;
                }
                catch (IOException) when (tries < 5) { Thread.Sleep(500); }
                catch (UnauthorizedAccessException) when (tries < 5) { Thread.Sleep(500); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LogEarly(dataDir, $"migrate: {from} left as is: {ex.Message}");
                    return;
                }
            }
        }
        void MoveFile(string from, string to)
        {
            // Skips when the source is absent or the target already exists, so repeated runs are
            // harmless.
            if (!File.Exists(from) || File.Exists(to)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            try { File.Move(from, to); }
            catch (IOException ex) { LogEarly(dataDir, $"migrate: {from} left as is: {ex.Message}"); }
        }
        string Old(string n) => Path.Combine(exeDir, n);
        string New(string n) => Path.Combine(dataDir, n);

        try
        {
            Directory.CreateDirectory(dataDir);
            // первым - чтобы дальше можно было писать лог
            foreach (var log in new[] { "reader.log", "engine.log" })
                MoveFile(Path.Combine(Old("logs"), log), Path.Combine(New("logs"), log));
            // Only removed when empty, so unrelated files left in the folder survive.
            DeleteIfEmpty(Old("logs"));

            // портативный Питон
            if (File.Exists(Path.Combine(Old("runtime"), "NorroDorEngine.exe")))
                MoveDir(Old("runtime"), New("runtime"));

            // озвучка и её зависимости
            if (File.Exists(Path.Combine(Old("app"), "engine.py")) &&
                File.Exists(Path.Combine(Old("app"), "textproc.py")))
                MoveDir(Old("app"), New("app"));

            // модели
            foreach (var dir in new[] { "silero", "ruaccent", "xtts_v2" })
                if (Directory.Exists(Path.Combine(Old("models"), dir)))
                    MoveDir(Path.Combine(Old("models"), dir), Path.Combine(New("models"), dir));
            MoveFile(Path.Combine(Old("models"), "manifest.json"), Path.Combine(New("models"), "manifest.json"));
            DeleteIfEmpty(Old("models"));

            // конфиг и словарь - только своё: узнаём по ключам из app.xaml.cs
            string oldSettings = Old("settings.json");
            // The file is moved only if it contains a key this program writes, so a same-named
            // file of another program stays.
            if (File.Exists(oldSettings) && File.ReadAllText(oldSettings).Contains("\"HotkeyRead\""))
                MoveFile(oldSettings, New("settings.json"));
            string oldDict = Old("dictionary.txt");
            if (File.Exists(oldDict) && File.ReadAllText(oldDict).Contains("NorroDor"))
                MoveFile(oldDict, New("dictionary.txt"));
            MoveFile(Old("debug-selection"), New("debug-selection"));
        }
        catch (Exception ex) { LogEarly(dataDir, "migrate: " + ex.Message); }
    }

    private static void DeleteIfEmpty(string dir)
    {
        try
        {
            // A non-empty directory is left alone; delete errors are ignored.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch { }
    }

    /// <summary>
    /// Same format as App.Log but takes dataDir explicitly.
    /// </summary>
    private static void LogEarly(string dataDir, string msg)
    {
        // App.Log знает DataDir, но тут он ещё не задан
        try
        {
            string dir = Path.Combine(dataDir, "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "reader.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
        }
        catch { }
    }
}
