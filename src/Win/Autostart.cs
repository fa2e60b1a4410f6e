using Microsoft.Win32;

namespace NorroDor.App.Win;

/// <summary>
/// Запуск вместе с Windows: ключ HKCU\...\Run. Значение обновляется при старте,
/// так что после обновления путь не протухает.
/// </summary>
public sealed class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Флаг, по которому программа стартует в трее, а не показывает окно.</summary>
    public const string TrayArgument = "--tray";

    private readonly string _valueName;

    public Autostart(string valueName = "NorroDor") => _valueName = valueName;

    public bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            // A value of any other type, or a missing Run key, reads as disabled.
            return run?.GetValue(_valueName) is string;
        }
    }

    public void Enable(string exePath)
    {
        // CreateSubKey opens the Run key, or creates it if it is absent, so Enable works even on a
        // profile without one.
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        // Записываем команду целиком, с ключом запуска в трее.
        run.SetValue(_valueName, Command(exePath));
    }

    public void Disable()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing Run key or a missing value is a no-op, so Disable can be called repeatedly.
        run?.DeleteValue(_valueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Обновляет путь в записи. Обновление может поставить программу в другое место,
    /// и без этого запись указывала бы на старый файл. Если записи нет (автозапуск
    /// выключен), она не создаётся.
    /// </summary>
    public void RefreshPath(string exePath)
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // Only an existing string value is rewritten, and only when it differs, so a disabled
        // autostart stays off and an unchanged path causes no registry write.
        if (run?.GetValue(_valueName) is string current && current != Command(exePath))
            run.SetValue(_valueName, Command(exePath));
    }

    // Кавычки вокруг пути: в нём могут быть пробелы.
    private static string Command(string exePath) => "\"" + exePath + "\" " + TrayArgument;
}
