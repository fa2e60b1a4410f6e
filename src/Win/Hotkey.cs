/*
 * Hotkey converts key combinations to and from the text kept in settings, and HotkeyService makes
 * them global. Callers may register ids from any thread: each Register or Unregister call is
 * queued, a wake-up message is posted, and the caller blocks until the dedicated message-loop
 * thread has run it. Normal bindings raise Pressed when their hotkey message arrives. Hold
 * bindings are matched in a low-level keyboard hook and raise HoldChanged on press and on release.
 * Both events are chained on the thread pool, never on the loop thread, and the loop thread undoes
 * its registrations and the hook when it quits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorroDor.App.Win;

/// <summary>
/// Сочетание клавиш. Строка пишется в настройки и читается руками, поэтому парсинг свой
/// и без кавычек вокруг значения.
/// </summary>
public readonly record struct Hotkey(KeyModifiers Modifiers, int VirtualKey)
{
    /// <summary>
    /// A zero virtual key marks the unbound hotkey; default(Hotkey) and Parse of blank text both
    /// produce it, and its modifiers are ignored.
    /// </summary>
    public bool IsEmpty => VirtualKey == 0;

    /// <summary>
    /// Writes the modifiers in the fixed order Ctrl, Alt, Shift, Win, then the key name, so that
    /// Parse can read the string back; Alt and Ctrl with key 0x74 give "Ctrl+Alt+F5". An empty
    /// hotkey yields an empty string.
    /// </summary>
    public override string ToString()
    {
        if (IsEmpty) return "";
        var parts = new List<string>();
        if (Modifiers.HasFlag(KeyModifiers.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(KeyModifiers.Win)) parts.Add("Win");
        parts.Add(KeyName(VirtualKey));
        return string.Join("+", parts);
    }

    /// <summary>Принимает формат ToString обратно: "Ctrl+Alt+T" или пустую строку.</summary>
    public static Hotkey Parse(string text)
    {
        // Blank or null text is the unbound hotkey, not an error, matching what ToString writes
        // for it.
        if (string.IsNullOrWhiteSpace(text)) return default;
        var mods = KeyModifiers.None;
        var key = 0;
        // Parts are trimmed and empty ones are dropped, so "ctrl + t" parses like "Ctrl+T". A "+"
        // key itself cannot be written, and "Ctrl++" leaves no key part.
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": mods |= KeyModifiers.Ctrl; break;
                case "alt": mods |= KeyModifiers.Alt; break;
                case "shift": mods |= KeyModifiers.Shift; break;
                case "win": mods |= KeyModifiers.Win; break;
                // Any part that is not a modifier is taken as the key, and a later one overwrites
                // an earlier one: "A+B" yields B. An unknown name sets the key back to 0.
                default: key = KeyCode(part); break;
            }
        }
        // Modifiers alone, or a last key name that is unknown, end here with a FormatException
        // rather than an empty hotkey.
        if (key == 0) throw new FormatException($"Не распознана клавиша в \"{text}\".");
        return new Hotkey(mods, key);
    }

    /// <summary>
    /// Inverse of KeyCode. Letters and digits map to their own character, 0x70..0x87 to F1..F24
    /// (0x74 minus 0x6F gives F5) and 0x60..0x69 to Num0..Num9. A few keys get names, and
    /// everything else becomes VK plus hex digits, which KeyCode parses back.
    /// </summary>
    private static string KeyName(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x60 and <= 0x69 => "Num" + (vk - 0x60),
        0x20 => "Space", 0x13 => "Pause", 0x2D => "Insert", 0x2E => "Delete",
        0x24 => "Home", 0x23 => "End", 0x21 => "PageUp", 0x22 => "PageDown",
        0xC0 => "`", 0x91 => "ScrollLock",
        _ => "VK" + vk.ToString("X2"),
    };

    /// <summary>
    /// Returns 0 for names it cannot map. The single-character test runs first, so "F" is the
    /// letter key and only "F1" to "F24" are function keys; "F25" fails every branch and yields 0.
    /// </summary>
    private static int KeyCode(string name)
    {
        var u = name.ToUpperInvariant();
        if (u.Length == 1 && (char.IsAsciiLetterUpper(u[0]) || char.IsAsciiDigit(u[0]))) return u[0];
        if (u.Length > 1 && u[0] == 'F' && int.TryParse(u[1..], out var f) && f is >= 1 and <= 24) return 0x6F + f;
        if (u.StartsWith("NUM") && int.TryParse(u[3..], out var n) && n is >= 0 and <= 9) return 0x60 + n;
        // Any hex after VK is accepted as a raw code, so keys without a name survive a round trip:
        // "VK1B" gives 0x1B.
        if (u.StartsWith("VK") && int.TryParse(u[2..], System.Globalization.NumberStyles.HexNumber, null, out var raw)) return raw;
        return u switch
        {
            "SPACE" => 0x20, "PAUSE" => 0x13, "SCROLLLOCK" => 0x91, "INSERT" => 0x2D, "DELETE" => 0x2E,
            "HOME" => 0x24, "END" => 0x23, "PAGEUP" => 0x21, "PAGEDOWN" => 0x22, "`" => 0xC0,
            _ => 0,
        };
    }
}

/// <summary>
/// Глобальные горячие клавиши. Обычные регистрируются через RegisterHotKey; для удержания нужен
/// и момент отпускания, поэтому такие привязки ловятся низкоуровневым перехватом клавиатуры,
/// который стоит, только пока есть хоть одна такая привязка.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// Background STA thread that owns the message queue, every RegisterHotKey call and the
    /// keyboard hook; the collections below are touched only from it.
    /// </summary>
    private readonly System.Threading.Thread _thread;
    private uint _threadId;
    private IntPtr _hook;
    /// <summary>
    /// Kept in a field so that the delegate passed to SetWindowsHookEx is not collected while the
    /// system still calls it.
    /// </summary>
    private LowLevelKeyboardProc? _hookProc;

    public event Action<int>? Pressed;
    /// <summary>
    /// Raised with a hold binding's id, with true on press and false on release or when the binding
    /// is removed while held.
    /// </summary>
    public event Action<int, bool>? HoldChanged;

    private const int WmHotkey = 0x0312;
    private const int WmApp = 0x8000;
    private const int WmQuit = 0x0012;
    private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    private const int WhKeyboardLl = 13;

    public HotkeyService()
    {
        _thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "Hotkeys" };
        _thread.SetApartmentState(System.Threading.ApartmentState.STA);
        _thread.Start();
        // Returns only after Run has stored _threadId and signalled, because Invoke needs that id
        // to post to the thread.
        _ready.Wait();
    }

    /// <summary>
    /// Регистрация выполняется на потоке опроса: WM_HOTKEY и перехват клавиатуры приходят
    /// только на поток, где они созданы. Снаружи это обычный вызов.
    /// </summary>
    public bool Register(int id, Hotkey key, bool hold)
    {
        return Invoke(() =>
        {
            // Clearing the id first lets one call move a binding between normal and hold, or
            // change its key, without leaving the old registration behind.
            UnregisterCore(id);
            if (key.IsEmpty) return true; // пустая привязка — сознательное «ничего», а не ошибка
            if (hold)
            {
                _holds[id] = key;
                EnsureHook();
                return true;
            }
            // A zero window handle makes the system post the hotkey message to this thread's
            // queue, where Run picks it up. When the system refuses the combination the result is
            // false and the id is not tracked.
            var ok = RegisterHotKey(IntPtr.Zero, id, (uint)key.Modifiers | 0x4000, (uint)key.VirtualKey);
            if (ok) _registered.Add(id);
            return ok;
        });
    }

    public void Unregister(int id) => Invoke(() => { UnregisterCore(id); return true; });

    private void UnregisterCore(int id)
    {
        if (_registered.Remove(id)) UnregisterHotKey(IntPtr.Zero, id);
        _holds.Remove(id);
        // A binding removed while its key is down still reports a release, so listeners do not
        // stay in the held state.
        if (_held.Remove(id)) Raise(() => HoldChanged?.Invoke(id, false));
        // The hook lives only while at least one hold binding exists, and removing the last one
        // unhooks it.
        if (_holds.Count == 0 && _hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }

    private void EnsureHook()
    {
        if (_hook != IntPtr.Zero) return;
        _hookProc = HookProc;
        _hook = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(null), 0);
    }

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var msg = (int)wParam;
            // The first field of the low-level keyboard structure is the virtual-key code, which
            // is compared with each hold binding's key.
            var data = Marshal.ReadInt32(lParam);
            var down = msg is WmKeyDown or WmSysKeyDown;
            var up = msg is WmKeyUp or WmSysKeyUp;
            foreach (var (id, key) in _holds)
            {
                if (key.VirtualKey != data) continue;
                if (down)
                {
                    // Повторы клавиатуры — тот же нажатый палец, а не новое нажатие.
                    if (_held.Contains(id)) return 1;
                    // Modifiers must match exactly: with a binding on Ctrl+Space, pressing
                    // Ctrl+Shift+Space is not a hold, and the search goes on to other bindings or
                    // the next hook.
                    if (CurrentModifiers() != key.Modifiers) continue;
                    _held.Add(id);
                    Raise(() => HoldChanged?.Invoke(id, true));
                    // Returning 1 without calling the next hook swallows the key, so the focused
                    // program never sees a press that started a hold; the matching release is
                    // swallowed too.
                    return 1;
                }
                // A release ignores modifiers, so letting go of Ctrl before Space still ends the
                // hold. A key that did not start a hold passes through.
                if (up && _held.Remove(id)) { Raise(() => HoldChanged?.Invoke(id, false)); return 1; }
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static KeyModifiers CurrentModifiers()
    {
        // The high bit of GetAsyncKeyState is set while the key is down. The generic Ctrl, Alt and
        // Shift codes cover both left and right keys, and Win checks its two keys separately.
        bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
        var m = KeyModifiers.None;
        if (Down(0x11)) m |= KeyModifiers.Ctrl;
        if (Down(0x12)) m |= KeyModifiers.Alt;
        if (Down(0x10)) m |= KeyModifiers.Shift;
        if (Down(0x5B) || Down(0x5C)) m |= KeyModifiers.Win;
        return m;
    }

    // Обработчики не вызываются на потоке опроса: если обработчик снова зарегистрирует клавишу
    // и будет ждать ответа того же потока — выйдет взаимоблокировка.
    // Each one waits for the one before it, so a release never overtakes its press.
    private System.Threading.Tasks.Task _raised = System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// ContinueWith on the default scheduler runs each handler on the thread pool after the
    /// previous one ends, and the chain continues whatever the previous task's outcome, so a
    /// throwing handler does not stop later ones.
    /// </summary>
    private void Raise(Action a) => _raised = _raised.ContinueWith(_ => a(), System.Threading.Tasks.TaskScheduler.Default);

    // Нельзя вызывать с потока опроса: ожидание ответа на том же потоке,
    // который обрабатывает очередь, — мёртвая блокировка.
    private T Invoke<T>(Func<T> f)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<T>();
        // Exceptions from f are stored in the task and rethrown in the caller by GetResult, so
        // they do not end the loop thread.
        _queue.Add(() =>
        {
            try { tcs.SetResult(f()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        // The message only wakes the loop, and the work itself travels through _queue.
        PostThreadMessage(_threadId, WmApp, IntPtr.Zero, IntPtr.Zero);
        return tcs.Task.GetAwaiter().GetResult();
    }

    private readonly System.Collections.Concurrent.BlockingCollection<Action> _queue = new();
    private readonly System.Threading.ManualResetEventSlim _ready = new();
    private readonly Dictionary<int, Hotkey> _holds = new();
    private readonly HashSet<int> _held = new();
    private readonly HashSet<int> _registered = new();

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        // Свою очередь сообщений поток создаёт сам, до сигнала готовности: иначе первый
        // PostThreadMessage снаружи встретит поток без очереди и потеряет сообщение.
        PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
        _ready.Set();
        // GetMessage returns 0 on WM_QUIT and -1 on error, and either ends the loop.
        while (GetMessage(out var m, IntPtr.Zero, 0, 0) > 0)
        {
            // Only hotkey and wake-up messages are acted on. A wake-up drains every queued job, so
            // several posts handled in one pass do no harm.
            if (m.message == WmHotkey)
            {
                var id = (int)m.wParam;
                Raise(() => Pressed?.Invoke(id));
            }
            else if (m.message == WmApp)
            {
                while (_queue.TryTake(out var job)) job();
            }
        }
        // Cleanup happens on the thread that made the registrations, once WM_QUIT has ended the
        // loop.
        foreach (var id in _registered.ToList()) UnregisterHotKey(IntPtr.Zero, id);
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
    }

    public void Dispose()
    {
        // Posts WM_QUIT to end Run's loop and waits up to two seconds; because the thread is a
        // background thread, a slow exit does not keep the process alive.
        PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(2000);
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg lpMsg, IntPtr hWnd, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Msg lpMsg, IntPtr hWnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc fn, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    /// <summary>
    /// Layout matches the native message structure filled by GetMessage; only message and wParam
    /// are read.
    /// </summary>
    private struct Msg
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX, ptY;
    }
}
