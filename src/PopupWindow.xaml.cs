using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NorroDor.App;

/// <summary>
/// Кнопка "Читать" рядом с выделением. Никогда не берёт фокус: Ctrl+C, который потом шлёт
/// SelectionGrabber, должен прийти в программу с выделением.
/// </summary>
public partial class PopupWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;

    private readonly Action _read;

    public PopupWindow(Action read)
    {
        InitializeComponent();
        _read = read;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExNoActivate);
    }

    private void Read_Click(object sender, RoutedEventArgs e) => _read();

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
