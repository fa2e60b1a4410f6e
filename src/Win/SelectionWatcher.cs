/*
 * A low-level mouse hook tracks left-button gestures, reports a likely text selection as Selected
 * with the release point, and raises Dismiss when clicks, the wheel or movement should close the
 * popup whose rectangle the caller sets. The hook runs on its own message-loop thread and only
 * records state and queues actions. A second thread drains that queue and runs the handlers, so
 * slow handlers never delay the hook. Static helpers let callers check the windows at a point,
 * read class names and find a monitor's work area. Dispose stops the hook thread first and then
 * closes the event queue.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace NorroDor.App.Win;

/// <summary>
/// Глобальный перехват мыши: замечает, что пользователь выделил текст (протащил или дважды
/// кликнул), и сообщает координаты. Он же закрывает рамку при кликах вне её и при уходе
/// курсора далеко от неё.
/// </summary>
public sealed class SelectionWatcher : IDisposable
{
    /// <summary>
    /// Raised with the screen point where the button was released after a drag or double click that
    /// passed the filters.
    /// </summary>
    public event Action<int, int>? Selected;
    /// <summary>
    /// Raised when the popup should close; the hook itself forgets the rectangle only when the
    /// cursor moves away.
    /// </summary>
    public event Action? Dismiss;

    /// <summary>Выключает обработку событий мыши целиком.</summary>
    public volatile bool Enabled = true;

    /// <summary>
    /// Считать выделением только жест, во время которого курсор был I-beam: так отсекаются
    /// перетаскивания иконок и нажатия на кнопки. Выключение возвращает рамку по любому выделению.
    /// </summary>
    public volatile bool IbeamOnly = true;

    /// <summary>
    /// Read once when the type loads: a file with this name in App.DataDir turns on logging of each
    /// release.
    /// </summary>
    public static readonly bool Debug = System.IO.File.Exists(System.IO.Path.Combine(App.DataDir, "debug-selection"));

    // Окна, где протаскивание или двойной клик — действие, а не выделение текста:
    // консоль, панель задач, рабочий стол и системные области.
    private static readonly System.Collections.Generic.HashSet<string> SkipClasses = new()
    {
        "ConsoleWindowClass", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW",
        "Windows.UI.Core.CoreWindow", "TaskListThumbnailWnd", "NotifyIconOverflowWindow",
    };
    /// <summary>
    /// Loaded once and compared by value with the current cursor handle in CursorIsIbeam.
    /// </summary>
    private static readonly nint IbeamCursor = LoadCursor(IntPtr.Zero, 32513);

    private const int WhMouseLl = 14;
    private const int WmQuit = 0x0012;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonDown = 0x0204;
    private const int WmMButtonDown = 0x0207;
    private const int WmMouseWheel = 0x020A;

    private Thread? _thread;
    private uint _threadId;
    private nint _hook;
    private HookProc? _proc;
    private readonly ManualResetEventSlim _ready = new();
    private readonly object _rectLock = new();
    /// <summary>
    /// The gesture state below is read and written only on the hook thread, so it needs no lock.
    /// </summary>
    private bool _down;
    private int _dx, _dy;
    private bool _downIbeam;
    private int _lastUpX, _lastUpY;
    private long _lastUpTick;
    /// <summary>
    /// Shared with caller threads through SetPopupRect, hence the lock; null means no popup is
    /// shown.
    /// </summary>
    private Rect32? _popup;

    public SelectionWatcher()
    {
        // Свой поток событий, вне хука: доходить до окна и читать UIA прямо из хука нельзя —
        // хук ловит каждое движение мыши, любая задержка тормозила бы весь ввод всей системы.
        new Thread(EventLoop) { IsBackground = true, Name = "SelectionEvents" }.Start();
        _thread = new Thread(Run) { IsBackground = true, Name = "SelectionWatcher" };
        _thread.Start();
        // Waits at most three seconds for the hook to be installed, then returns even if it is
        // not.
        _ready.Wait(3000);
    }

    /// <summary>Положение рамки; клик вне её или уход курсора далеко от неё закрывает рамку.</summary>
    public void SetPopupRect(Rect32? r) { lock (_rectLock) { _popup = r; } }
    private Rect32? Popup { get { lock (_rectLock) return _popup; } }

    private nint Hook(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code >= 0 && Enabled)
            {
                // The low-level mouse data starts with the cursor point in screen coordinates.
                var ms = Marshal.PtrToStructure<MsLlHook>(lParam);
                var x = ms.X;
                var y = ms.Y;
                var popup = Popup;
                switch ((int)wParam)
                {
                    case WmMouseMove:
                        // A drag counts as I-beam if the cursor becomes one at any moment while
                        // the button is down, not only at the press.
                        if (_down && !_downIbeam && CursorIsIbeam()) _downIbeam = true;
                        // The popup survives within 260 pixels left or right and 200 above or
                        // below its rectangle: with R = 500, a move to x = 760 keeps it and x =
                        // 761 closes it. Clearing the rectangle makes Dismiss fire once per
                        // departure.
                        if (popup is Rect32 mr)
                        {
                            // Рамка живёт, пока курсор рядом с ней; ушёл далеко — закрываем.
                            if (!(x >= mr.L - 260 && x <= mr.R + 260 && y >= mr.T - 200 && y <= mr.B + 200))
                            { SetPopupRect(null); Raise(() => Dismiss?.Invoke()); }
                        }
                        break;
                    case WmLButtonDown:
                        // A press inside the popup belongs to it, so tracking is cancelled and its
                        // release is never taken for a selection.
                        if (popup is Rect32 pr && pr.Contains(x, y)) { _down = false; break; }
                        // Клик вне рамки — дело той программы, на которую он приходится, так что рамку
                        // закрываем всегда.
                        if (popup is not null) Raise(() => Dismiss?.Invoke());
                        // A click outside still begins a new gesture, so the same press can start
                        // the next selection.
                        _down = true;
                        _dx = x;
                        _dy = y;
                        _downIbeam = CursorIsIbeam();
                        break;
                    case WmLButtonUp:
                    {
                        // Releases with no tracked press, such as one that began inside the popup,
                        // are ignored.
                        if (!_down) break;
                        _down = false;
                        if (!_downIbeam && CursorIsIbeam()) _downIbeam = true;
                        var tick = Environment.TickCount64;
                        // Movement is the sum of horizontal and vertical distance: a press at
                        // (100,100) and a release at (105,103) give 8, which counts as a drag.
                        var moved = Math.Abs(x - _dx) + Math.Abs(y - _dy) >= 8;
                        // A double click is a release within the system double-click time and less
                        // than 6 pixels from the previous tracked release, for example 300 ms
                        // after one 3 pixels away with a 500 ms setting.
                        var dbl = tick - _lastUpTick < GetDoubleClickTime() && Math.Abs(x - _lastUpX) + Math.Abs(y - _lastUpY) < 6;
                        // Every tracked release becomes the reference for the next double-click
                        // test, whether or not it was reported.
                        _lastUpX = x;
                        _lastUpY = y;
                        _lastUpTick = tick;
                        // Copied because the queued lambdas run later on the event thread, when
                        // the field may already belong to the next gesture.
                        var ib = _downIbeam;
                        // При отладке каждое отпускание пишется в журнал — видно, почему рамка не появилась.
                        if (Debug) Raise(() => App.Log($"up {x},{y} moved={moved} dbl={dbl} ibeam={ib} fg={ForegroundClass()}"));
                        // Выделение получается протаскиванием или двойным кликом; ложные случаи
                        // отсекаются курсором I-beam.
                        if ((moved || dbl) && (ib || !IbeamOnly))
                            Raise(() => Selected?.Invoke(x, y));
                    }
                    break;
                    case WmRButtonDown:
                    case WmMButtonDown:
                    case WmMouseWheel:
                        // These close an open popup but never start or end a gesture.
                        if (popup is not null) Raise(() => Dismiss?.Invoke());
                        break;
                }
            }
        }
        catch { }
        // The empty catch absorbs any exception, so this line is reached every time and the event
        // always continues down the hook chain.
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    // События отдаются отдельному потоку через очередь: хук должен возвращаться сразу,
    // а обработчики (UIA, журнал) могут работать долго.
    private readonly System.Collections.Concurrent.BlockingCollection<Action> _events = new();

    /// <summary>
    /// The collection is unbounded, so adding never blocks and the hook returns at once.
    /// </summary>
    private void Raise(Action a) => _events.Add(a);

    private void EventLoop()
    {
        // Runs until Dispose calls CompleteAdding; a throwing handler is skipped so that later
        // events still run.
        foreach (var a in _events.GetConsumingEnumerable())
        {
            try { a(); }
            catch { }
        }
    }

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        // Creates this thread's message queue before signalling ready, so the WM_QUIT that Dispose
        // posts has a queue to land in.
        PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
        _proc = Hook;
        // Low-level hook callbacks are delivered on the installing thread while it pumps messages,
        // which is why the empty loop below is needed.
        _hook = SetWindowsHookEx(WhMouseLl, _proc, GetModuleHandle(null), 0);
        _ready.Set();
        // Messages are only pumped. The loop ends on WM_QUIT or on an error, and the hook is then
        // removed on this thread.
        while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
    }

    public void Dispose()
    {
        PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        _thread?.Join(2000);
        // Closing after the join means the hook has normally stopped adding; an add after closing
        // throws, and Hook swallows the exception.
        _events.CompleteAdding();
    }

    /// <summary>
    /// Rejects a point when the root window under it or the foreground window belongs to this
    /// process or has a class in SkipClasses. Missing handles are skipped, so a point where neither
    /// window is found is allowed.
    /// </summary>
    public static bool Allowed(int x, int y)
    {
        var self = Environment.ProcessId;
        nint[] roots = [GetAncestor(WindowFromPoint(new Pt { X = x, Y = y }), 2), GetForegroundWindow()];
        foreach (var h in roots)
        {
            if (h == IntPtr.Zero) continue;
            GetWindowThreadProcessId(h, out var pid);
            if (pid == self) return false;
            if (SkipClasses.Contains(ClassName(h))) return false;
        }

        return true;
    }

    public static string ClassName(nint hwnd)
    {
        var sb = new System.Text.StringBuilder(256);
        // The buffer holds 256 characters, so longer class names come back cut short.
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static string ForegroundClass() => ClassName(GetForegroundWindow());

    public static Rect32 WorkArea(int x, int y)
    {
        var mi = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
        // If the monitor lookup fails, a 1920 by 1080 area at the origin is returned instead.
        if (!GetMonitorInfo(MonitorFromPoint(new Pt { X = x, Y = y }, 2), ref mi))
            return new Rect32(0, 0, 1920, 1080);
        return mi.rcWork;
    }

    private static bool CursorIsIbeam()
    {
        var ci = new CursorInfo { cbSize = Marshal.SizeOf<CursorInfo>() };
        // Only the exact handle counts; a cursor with another handle does not, even one that looks
        // the same.
        return GetCursorInfo(ref ci) && ci.hCursor == IbeamCursor;
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct Pt { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MsLlHook
    {
        /// <summary>
        /// Field order must follow the native structure, because PtrToStructure copies the fields
        /// in sequence.
        /// </summary>
        public int X, Y;
        public uint MouseData, Flags, Time;
        public nint Extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x, y;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, HookProc fn, nint mod, uint tid);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint h, int code, nint w, nint l);
    [DllImport("user32.dll")] private static extern int GetMessage(out Msg m, nint h, uint a, uint b);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out Msg m, nint h, uint a, uint b, uint r);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint tid, int msg, nint w, nint l);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? n);
    [DllImport("user32.dll")] private static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")] private static extern nint LoadCursor(nint inst, int id);
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int cbSize;
        public int flags;
        public nint hCursor;
        public Pt pt;
    }
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo ci);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Pt p);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint h, System.Text.StringBuilder sb, int max);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(Pt p, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hm, ref MonitorInfo mi);
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int cbSize;
        public Rect32 rcMonitor;
        public Rect32 rcWork; // без панели задач и закреплённых панелей
        public uint dwFlags;
    }
}

public struct Rect32
{
    public int L, T, R, B;
    public Rect32(int l, int t, int r, int b) { L = l; T = t; R = r; B = b; }

    /// <summary>
    /// Right and bottom edges are exclusive: for (100,100,200,150) the point (199,149) is inside
    /// and (200,120) is not.
    /// </summary>
    public readonly bool Contains(int x, int y) => x >= L && x < R && y >= T && y < B;
}
