/*
 * Runs a single instance: the first process owns a named mutex and waits on a named event, and
 * later launches set that event so the first one brings its window up, then exit. Startup then
 * resolves and migrates the data folder, loads settings, registers the three global hotkeys and
 * routes their presses to the UI thread, and creates the main window and tray icon. ExitApp tears
 * these down once and saves settings. AppSettings is read from JSON with missing voice defaults
 * filled in, and it is written through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using NorroDor.App.Win;

namespace NorroDor.App;

/// <summary>NorroDor - читалка с озвучкой выделенного текста.</summary>
public partial class App : Application
{
    /// <summary>
    /// These ids are used both for HotkeyService registration and as keys in HotkeyOk.
    /// </summary>
    public const int HkRead = 1, HkPause = 2, HkStop = 3;

    /// <summary>
    /// The "Local\" prefix scopes the mutex and the show event to the current user session.
    /// </summary>
    private const string InstanceName = @"Local\NorroDor";
    private Mutex? _single;
    private EventWaitHandle? _showEvent;
    private MainWindow? _main;
    private TrayIcon? _tray;
    /// <summary>
    /// Lets ExitApp run only once, for example when a tray exit is followed by SessionEnding.
    /// </summary>
    private bool _exiting;

    /// <summary>Пришёл системный хоткей (id - Hk*). В UI-потоке.</summary>
    public static event Action<int>? HotkeyPressed;

    public static new App Current => (App)Application.Current;

    public TrayIcon? Tray => _tray;

    public static string ExeDir { get; private set; } = "";        // папка программы
    public static string DataDir { get; private set; } = "";       // папка данных: модели, конфиг, логи
    public static AppSettings Settings { get; private set; } = new();
    public static HotkeyService Hotkeys { get; private set; } = null!;
    public static Autostart Autostart { get; } = new("NorroDor");
    /// <summary>
    /// Maps a hotkey id to whether it was registered; text that fails to parse is recorded as
    /// false.
    /// </summary>
    public static Dictionary<int, bool> HotkeyOk { get; } = new();   // зарегистрировался ли хоткей

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The mutex is requested as owned; created is false when another process already made it,
        // which marks this launch as a duplicate.
        _single = new Mutex(true, InstanceName, out bool created);
        if (!created)
        {
            // уже запущено - поднять его окно и выйти
            try { EventWaitHandle.OpenExisting(InstanceName + ".Show").Set(); } catch { }
            // Returning right after Shutdown skips the rest of startup, so the duplicate never
            // creates windows or hotkeys.
            Shutdown();
            return;
        }
        // AutoReset wakes the waiting thread once per Set and resets itself, so each later launch
        // shows the window exactly once.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Show");
        // A background thread blocks in WaitOne without keeping the process alive, and BeginInvoke
        // moves ShowMain onto the UI thread that owns the window.
        new Thread(() =>
        {
            while (_showEvent.WaitOne())
                Dispatcher.BeginInvoke(new Action(ShowMain));
        }) { IsBackground = true }.Start();

        // ProcessPath can be null; the app base directory is the fallback.
        ExeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        DataDir = Path.Combine(ExeDir, DataFolder.Name);
        // Migration runs before settings are loaded, so a settings.json moved out of the program
        // folder is found at its new path.
        DataFolder.MigrateOldLayout(ExeDir, DataDir);
        // UI-thread exceptions are logged and marked handled, so the app keeps running instead of
        // terminating.
        DispatcherUnhandledException += (_, ex) => { Log("ui: " + ex.Exception); ex.Handled = true; };

        // Must follow the DataDir assignment, because SettingsPath is built from DataDir.
        Settings = AppSettings.Load(SettingsPath);
        Loc.I.Lang = Settings.Language;
        Hotkeys = new HotkeyService();
        // Presses are queued with BeginInvoke, so the hotkey callback does not wait for
        // subscribers to finish.
        Hotkeys.Pressed += id => Dispatcher.BeginInvoke(new Action(() => HotkeyPressed?.Invoke(id)));
        RegisterHotkeys();

        // путь в ярлыке автозапуска мог устареть после переезда папки
        try { Autostart.RefreshPath(Environment.ProcessPath); } catch { }

        _main = new MainWindow();
        // The tray gets ShowMain as its callback for bringing the window back.
        _tray = new TrayIcon(ShowMain, _main);
        // запустился автозапуском - не выскакиваем на весь экран, сидим в трее
        if (!e.Args.Contains(Autostart.TrayArgument))
            _main.Show();

        // выключение ПК / сессии - корректно завершиться
        SessionEnding += (_, _) => ExitApp();
    }

    private static string SettingsPath => Path.Combine(DataDir, "settings.json");

    /// <summary>
    /// Settings.Save ignores its own errors, so a failed save leaves no trace here.
    /// </summary>
    public static void SaveSettings() => Settings.Save(SettingsPath);

    public static void Log(string msg)
    {
        try
        {
            string dir = Path.Combine(DataDir, "logs");
            Directory.CreateDirectory(dir);
            // Appends one line per call, stamped with local time; any I/O error is swallowed.
            File.AppendAllText(Path.Combine(dir, "reader.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}\n");
        }
        catch { }
    }

    /// <summary>
    /// Calling this again re-registers every hotkey and overwrites its HotkeyOk entry; only
    /// FormatException from parsing is caught, so other exceptions reach the caller.
    /// </summary>
    public static void RegisterHotkeys()
    {
        void Reg(int id, string text)
        {
            try { HotkeyOk[id] = Hotkeys.Register(id, Hotkey.Parse(text), false); }
            catch (FormatException) { HotkeyOk[id] = false; }
        }
        Reg(HkRead, Settings.HotkeyRead);
        Reg(HkPause, Settings.HotkeyPause);
        Reg(HkStop, Settings.HotkeyStop);
    }

    /// <summary>Снять глобальные горячие клавиши - чтобы их можно было перехватить при назначении.</summary>
    public static void UnregisterHotkeys()
    {
        // Reverses RegisterHotkeys for the same three ids.
        Hotkeys.Unregister(HkRead);
        Hotkeys.Unregister(HkPause);
        Hotkeys.Unregister(HkStop);
    }

    public void ShowMain()
    {
        if (_main == null) return;
        _main.Show();
        // Show alone leaves a minimized window minimized, so its state is restored before Activate
        // brings it forward.
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    public void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        // The main window is shut down first, then hotkeys and tray, and settings are saved just
        // before the application ends.
        _main?.Shutdown();          // движок глушить явно
        Hotkeys.Dispose();
        _tray?.Dispose();
        SaveSettings();
        Shutdown();
    }
}

/// <summary>Настройки читалки (файл в папке данных).</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Indented output keeps the settings file readable when it is edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public string Language { get; set; } = "ru";            // интерфейс NorroDor
    /// <summary>Движок озвучки: silero | xtts.</summary>
    public string Engine { get; set; } = "silero";
    /// <summary>Устройство движка: auto | gpu | cpu.</summary>
    public string Device { get; set; } = "gpu";
    /// <summary>Голос на (движок,язык): Silero - имя спикера; XTTS - имя реф-файла.</summary>
    public Dictionary<string, Dictionary<string, string>> Voices { get; set; } = new()
    {
        ["silero"] = new() { ["ru"] = "xenia", ["en"] = "en_0" },
        ["xtts"] = new() { ["ru"] = "Ana Florence", ["en"] = "Ana Florence" },
    };

    /// <summary>Голос для (движок, язык) или "".</summary>
    public string Voice(string engine, string lang) =>
        Voices.TryGetValue(engine, out var v) && v.TryGetValue(lang, out var n) ? n : "";

    public void SetVoice(string engine, string lang, string voice)
    {
        // Creates the inner map the first time an engine is seen.
        if (!Voices.TryGetValue(engine, out var v)) Voices[engine] = v = new();
        v[lang] = voice;
    }
    /// <summary>
    /// The ranges in these trailing comments are not enforced here; any deserialized value is kept.
    /// </summary>
    public double Speed { get; set; } = 1.0;                // 0.5 - 2.0
    public double Volume { get; set; } = 1.0;               // 0.0 - 1.0
    public bool Popup { get; set; } = true;                 // плавающая кнопка при выделении
    public bool IbeamOnly { get; set; } = true;             // только над текстом (курсор I-beam)
    public bool CloseToTray { get; set; } = true;           // на крестик - в трей, не закрывать
    public bool Resizable { get; set; }                      // обычный сворачиваемый режим вместо бара
    public double WindowWidth { get; set; }                  // ширина бара: 0 = авто
    public bool Maximized { get; set; }                      // окно развёрнуто на весь экран
    public string HotkeyRead { get; set; } = "";            // напр. "Ctrl+F9"
    public string HotkeyPause { get; set; } = "";
    public string HotkeyStop { get; set; } = "";
    public string Text { get; set; } = "";                  // последний входной текст

    /// <summary>
    /// A missing file, unreadable JSON or a literal null all fall back to defaults. Only empty
    /// voice slots are filled: a config holding just silero/ru keeps that voice and gains silero/en
    /// "en_0" plus both xtts entries, and a slot stored as "" gets its default.
    /// </summary>
    public static AppSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path));
                if (s != null)
                {
                    // заполнить (движок,язык), которых нет в старом конфиге
                    var def = new AppSettings();
                    foreach (var (en, langs) in def.Voices)
                        foreach (var (lang, name) in langs)
                            if (string.IsNullOrEmpty(s.Voice(en, lang))) s.SetVoice(en, lang, name);
                    return s;
                }
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save(string path)
    {
        try
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
            // Writing to .tmp and then moving it over the target keeps a half-written file from
            // replacing a good one; errors are swallowed.
            File.Move(tmp, path, overwrite: true);
        }
        catch { }
    }
}
