using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace NorroDor.App.Win;

/// <summary>
/// Static API with no instance state; LastError is shared and describes only the most recent call.
/// </summary>
public static class SelectionGrabber
{
    /// <summary>Ctrl+C, read the clipboard, put it back.</summary>
    /// <remarks>
    /// Waits until the clipboard sequence number changes, so a slow target
    /// app has time to write the selection before the clipboard is read.
    /// </remarks>
    public static string Copy(int timeoutMs = 700)
    {
        // Reset on each call so LastError never carries over from an earlier copy.
        LastError = "";

        // Waits at most 1500 ms for the hotkey's modifiers to be released, then sends Ctrl+C
        // anyway.
        var sw = Stopwatch.StartNew();
        while (ModifiersDown() && sw.ElapsedMilliseconds < 1500) Thread.Sleep(20);

        // Taken before the keystrokes so the user's clipboard can be put back after the selection
        // has been read.
        var saved = Save();
        var before = GetClipboardSequenceNumber();

        // Ctrl down, C down, C up, Ctrl up; this order forms the chord.
        var inputs = new[]
        {
            Key(0x11, false), Key(0x43, false), Key(0x43, true), Key(0x11, true),
        };
        // The size argument must be sizeof(INPUT), the whole union struct,
        // not the size of the keyboard member.
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
        // A short send is recorded but the clipboard is still polled, since part of the chord may
        // have arrived.
        if (sent != inputs.Length)
            LastError = $"SendInput {sent}/{inputs.Length}, error {Marshal.GetLastWin32Error()}";

        // Wait for the source app to actually write the selection.
        sw.Restart();
        while (GetClipboardSequenceNumber() == before && sw.ElapsedMilliseconds < timeoutMs)
            Thread.Sleep(15);

        // Nothing was written, so the saved contents are still on the clipboard and need no
        // restore.
        if (GetClipboardSequenceNumber() == before)
        {
            // A SendInput error recorded earlier takes priority over this generic message.
            if (LastError == "") LastError = "clipboard unchanged";
            return "";
        }

        // Gives the source app a moment to finish writing before the clipboard is opened.
        Thread.Sleep(30);
        var text = Text();
        Restore(saved);
        return text;
    }

    public static string Text()
    {
        if (!Open()) return "";
        try
        {
            var h = GetClipboardData(CfUnicodeText);
            if (h == IntPtr.Zero) return "";
            var p = GlobalLock(h);
            // Reads up to the first null character.
            try { return p != IntPtr.Zero ? Marshal.PtrToStringUni(p) ?? "" : ""; }
            finally { GlobalUnlock(h); }
        }
        finally { CloseClipboard(); }
    }

    // ----- save / restore the whole clipboard -----
    //
    // Restore empties the clipboard first, so the staged text does not stay
    // next to the restored formats. Skipped formats and delay-rendered
    // formats (GetClipboardData returns NULL / 0-size) are not saved.
    private const uint CfUnicodeText = 13;

    /// <summary>Formats that hold GDI objects or other handles, or that Windows
    /// synthesizes from other formats; these are not copied as bytes.</summary>
    private static readonly HashSet<uint> GdiFormats = new()
    {
        1 /*TEXT*/, 2 /*BITMAP*/, 3 /*METAFILEPICT*/, 7 /*OEMTEXT*/, 8 /*DIB*/,
        9 /*PALETTE*/, 14 /*ENHMETAFILE*/, 16 /*LOCALE*/, 17 /*DIBV5*/,
        128 /*BITMAPINFO*/, 130 /*PENDATA*/, 131 /*RIFF*/, 142 /*WAVE*/,
    };

    public static string LastError { get; private set; } = "";

    private static List<(uint Format, byte[] Data)>? Save()
    {
        var list = new List<(uint, byte[])>();
        long total = 0;
        if (!Open()) return null; // could not read -> do not touch it
        try
        {
            uint f = 0;
            // Passing 0 starts the enumeration; 0 returned ends it. This is only valid while the
            // clipboard is open.
            while ((f = EnumClipboardFormats(f)) != 0)
            {
                if (GdiFormats.Contains(f)) continue;
                var h = GetClipboardData(f);
                if (h == IntPtr.Zero) continue;          // delay-rendered
                var size = (long)GlobalSize(h);
                if (size <= 0) continue;                 // owner-owned handle
                // This uses continue, not break, so a smaller later format can still fit under the
                // 67,108,864-byte cap.
                if (total + size > 64 * 1024 * 1024) continue; // 64 MB safety cap
                var p = GlobalLock(h);
                if (p == IntPtr.Zero) continue;
                var data = new byte[size];
                // The cap keeps size within int range.
                Marshal.Copy(p, data, 0, (int)size);
                GlobalUnlock(h);
                list.Add((f, data));
                total += size;
            }
        }
        finally { CloseClipboard(); }
        return list;
    }

    private static void Restore(List<(uint Format, byte[] Data)>? items)
    {
        // A null list means the clipboard could not be read, so it is left as it is.
        if (items == null || !Open()) return;
        try
        {
            EmptyClipboard(); // wipe our staged text first
            foreach (var (fmt, data) in items)
            {
                var h = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
                var p = GlobalLock(h);
                Marshal.Copy(data, 0, p, data.Length);
                GlobalUnlock(h);
                // On success the system owns the handle, so it is not freed here.
                SetClipboardData(fmt, h);
            }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>
    /// Another process may hold the clipboard open: 20 tries at 20 ms each give up after about 400
    /// ms.
    /// </summary>
    private static bool Open()
    {
        for (int i = 0; i < 20; i++)
        {
            if (OpenClipboard(IntPtr.Zero)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    /// <summary>
    /// Ctrl+C must be PURE: if Alt is still down from the hotkey the app
    /// receives Ctrl+Alt+C and copies nothing. Wait until all modifiers are up.
    /// </summary>
    private static bool ModifiersDown()
    {
        int[] vks = { 0x10, 0x11, 0x12, 0x5B, 0x5C }; // shift ctrl alt lwin rwin
        // The high bit 0x8000 means the key is down right now.
        foreach (var vk in vks)
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) return true;
        return false;
    }

    /// <summary>
    /// MapVirtualKey type 0 turns the virtual key into a scan code, so both codes are sent.
    /// </summary>
    private static Input Key(ushort vk, bool up) => new()
    {
        type = 1, // INPUT_KEYBOARD
        ki = new KeybdInput
        {
            wVk = vk,
            wScan = (ushort)MapVirtualKey(vk, 0),
            dwFlags = up ? 0x0002u : 0, // KEYEVENTF_KEYUP
        },
    };

    // ----- native -----

    [StructLayout(LayoutKind.Explicit)]
    private struct Input
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public KeybdInput ki;
        /// <summary>
        /// mi is never set. It is the largest member, so Marshal.SizeOf returns the full union
        /// size.
        /// </summary>
        [FieldOffset(8)] public MouseInput mi; // sizes the union to 32 bytes
    }
    private struct KeybdInput
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }
    private struct MouseInput
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint n, [In] Input[] inputs, int size);

    [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint type);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr h);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern uint EnumClipboardFormats(uint f);
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint f);
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint f, IntPtr h);

    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, nuint size);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr h);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr h);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(IntPtr h);

    private const uint GMEM_MOVEABLE = 0x0002;
}
